namespace ConnectionExpert.Client.Components.Instruments
{
    // to transport to view.
    public class SfpLaunchData
    {
        public string Path { get; set; }
        public string Parameter { get; set; }
    }
}
