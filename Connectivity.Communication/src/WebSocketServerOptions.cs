/*
 * Settings for WebSocketServer: listen URLs, whether internal loggers write output, a CORS flag
 * defaulting to true, a logger-factory delegate and a property bag.
 */
using System;
using System.Collections.Generic;

namespace Connectivity.Communication
{
    public class WebSocketServerOptions
    {
        public string[] ServerUrls { get; set; }

        public bool LogMessages { get; set; }

        public bool EnableCors { get; set; } = true;

        public Func<ILoggerFactory> LoggerFactory { get; set; }

        public IDictionary<string, object> Properties { get; set; }
    }
}
