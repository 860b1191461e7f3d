/*
 * Reads the TouchPad wrapper's configuration as newline-separated text and returns the item ids
 * found in it, which the diagnostic plugin then maps to its own prefixed ids.
 */
using Torritix.TechHub.Common.Utilities.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Implements methods for working with DiagWrapper components related to TouchPad.
    /// </summary>
    internal class TouchPadDiagWrapperHelper : BaseDiagWrapperHelper<TouchPadDiag.DiagWrapper>
    {
        override public List<string> GetValidItemIds()
        {
            // Item ids can only be read through the configuration accessor, so without one the
            // call throws instead of returning an empty list.
            if (_getConfiguration == null)
            {
                throw new System.NotImplementedException();
            }

            string[] touchValues = (_getConfiguration.Invoke(_wrapper, null) as string)?.Split("\n", System.StringSplitOptions.RemoveEmptyEntries);
            List<string> results = new List<string>();
            if (touchValues != null && touchValues.Any())
            {
                foreach(var touchValue in touchValues)
                {
                    var splittedValue = touchValue.Split(",", System.StringSplitOptions.RemoveEmptyEntries);

                    // Only lines with at least two comma-separated fields count, and the second
                    // field is kept: "x,7\ny" gives ["7"]. A null or empty configuration gives an
                    // empty list.
                    if (splittedValue.Length > 1)
                    {
                        results.Add(splittedValue[1]);
                    }
                }
            }
            return results;
        }
    }
}
