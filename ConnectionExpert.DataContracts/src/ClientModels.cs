using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ConnectionExpert.DataContracts
{
    /// <summary>A message shown in the client's notification area.</summary>
    public class NotificationMessage
    {
        public NotificationMessage()
        {
        }

        public NotificationMessage(string content)
        {
            Content = content;
        }

        public string Content { get; set; }

        public string Category { get; set; }

        public string Type { get; set; }
    }

    /// <summary>Which slots a multi-slot module occupies.</summary>
    public class MultixInfo
    {
        public bool IsMultiSlotsOccupied { get; set; }

        public string OccupiedSlotList { get; set; }

        public bool Visible { get; set; }
    }

    /// <summary>A program (e.g. a soft front panel) to start with a parameter.</summary>
    public class AppLaunchModel
    {
        public string Path { get; set; }

        public string Parameter { get; set; }

        public bool CanLaunch()
        {
            return !string.IsNullOrEmpty(Path) && File.Exists(Path);
        }

        public Task LaunchAsync()
        {
            return Task.Run(() =>
            {
                if (CanLaunch())
                {
                    Process.Start(Path, Parameter ?? string.Empty);
                }
            });
        }
    }
}
