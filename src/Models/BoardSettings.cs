/*
 * Mutable identity and registration settings for one board, with defaults: FirstRun true,
 * Registered false, ClassLevel zero, and empty Branch and Location strings.
 */
namespace DrareTia.Models
{
    public class BoardSettings
    {
        public string GuidPrivate { get; set; } = "00000000-0000-0000-0000-000000000000";
        public string GuidCommon { get; set; } = "00000000-0000-0000-0000-000000000000";
        public long MebCode { get; set; } = 634419;
        public bool FirstRun { get; set; } = true;
        public string Branch { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public bool Registered { get; set; }
        public int ClassLevel { get; set; }
        public string Description { get; set; } = "Pardus Demo";
    }
}
