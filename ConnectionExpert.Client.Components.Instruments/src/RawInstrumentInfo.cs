/*
 * Data-only record holding an instrument's model, title, product page and image URLs, class, image
 * width and image timestamp.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    public class RawInstrumentInfo
    {
        public string Model { get; set; }

        public string Title { get; set; }

        public string ProductPageUrl { get; set; }

        public string FullImageUrl { get; set; }

        public string Class { get; set; }

        public int ImageWidth { get; set; }

        public long ImageTimeStamp { get; set; }
    }
}
