using System;

namespace DrareTia.Models
{
    /// <summary>
    /// Education shift of the school the board is registered in.
    /// </summary>
    public enum EducationType
    {
        AllDay
    }

    /// <summary>
    /// Body of the board registration sent to the school server.
    /// </summary>
    public class BoardRegistrationRequest
    {
        public Guid PrivateGuid { get; set; }
        public string ServerAddress { get; set; } = string.Empty;
        public int ServerPort { get; set; }
        public bool ServerAddressIsIp { get; set; }
        public long MebCode { get; set; }
        public int ClassLevelId { get; set; }
        public string Branch { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool LocationIsClass { get; set; }
        public EducationType EducationType { get; set; }
    }
}
