/*
 * Event arguments that carry the words of a debug console command to its handlers.
 */
using System;

namespace Janus.Debug
{
    public class DebugConsoleCommand : EventArgs
    {
        public string[] ConsoleCommand { get; set; }

        public DebugConsoleCommand(string[] consoleCommand)
        {
            this.ConsoleCommand = consoleCommand;
        }
    }
}
