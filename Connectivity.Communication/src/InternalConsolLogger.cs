/*
 * Writes a line to the console only while Enabled is true, made of a month/day/year 24-hour
 * timestamp, the logger name and the message.
 */
using System;

namespace Connectivity.Communication
{

    public class InternalConsolLogger : ILogger
    {
        public bool Enabled { get; set; }

        public string Name { get; set; }

        public void Log(string message)
        {
            if (this.Enabled)
            {
                var time = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                Console.WriteLine($"{time} - {this.Name}: {message}");
            }
        }
    }
}
