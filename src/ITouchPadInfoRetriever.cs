/*
 * Contract for collecting touchpad data as common-format records, honouring a cancellation token.
 */
using Torritix.TechHub.Common;

namespace Torritix.TechHub.Plugins;

public interface ITouchPadInfoRetriever
{
    public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
}
