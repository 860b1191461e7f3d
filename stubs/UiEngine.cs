// Stand-in for the UI engine that shows the touchpad test window: the console takes the window's place.
namespace UIEngine
{
    public interface uiEngineServerInterfaces
    {
        Task InvokeUI(string idmName, int mode, string itemId, object? parameters, CancellationToken cancellationToken);

        Task<string> GetTestStatus();

        Task<string> GetTestErrorCodes();
    }

    public class ConsoleUiEngine : uiEngineServerInterfaces
    {
        public Task InvokeUI(string idmName, int mode, string itemId, object? parameters, CancellationToken cancellationToken)
        {
            Console.WriteLine($"Test the touchpad {itemId}, then type Pass or Fail:");
            return Task.CompletedTask;
        }

        /// <summary>
        /// One line of standard input: a blank line is a status not yet known; the end of input is Fail.
        /// </summary>
        public Task<string> GetTestStatus() => Task.FromResult(Console.ReadLine()?.Trim() ?? "Fail");

        public Task<string> GetTestErrorCodes() => Task.FromResult(string.Empty);
    }
}
