/*
 * The update manifest: the newest version, its signature and where to download it.
 */
namespace garvafen.Model
{
    public class OTAInfo
    {
        public string StrVersion { get; set; }

        public string StrSignature { get; set; }

        public string StrUrl { get; set; }
    }
}
