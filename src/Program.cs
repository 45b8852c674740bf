namespace App.Printing
{
    using System.Threading;

    public static class Program
    {
        /// <summary>
        /// Starts the print server on its default port and keeps the process alive, since the
        /// server's threads are background threads.
        /// </summary>
        public static void Main()
        {
            new PrintServer().Start();
            AppState.IsReady = true;
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
