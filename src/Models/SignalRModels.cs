/*
 * Data contracts for messages carried over SignalR: a request holds request, target and sender
 * Guids, a MebCode, a RequestType and an untyped Parameters payload, while a response holds
 * sender, target and request ids plus a message and success flag.
 */
using System;
using System.Runtime.Serialization;

namespace DrareTia.Models
{
    [DataContract]
    public class SignalRRequest
    {
        [DataMember] public Guid RequestId { get; set; }
        [DataMember] public Guid TargetId { get; set; }
        [DataMember] public Guid SenderId { get; set; }
        [DataMember] public long MebCode { get; set; }
        [DataMember] public RequestType Request { get; set; }
        [DataMember] public object Parameters { get; set; }
    }

    /// <summary>
    /// Commands the school server sends to a board.
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// These members have no explicit values, so they are numbered from 0 in declaration order;
        /// inserting or reordering members changes the numbers that are sent.
        /// </summary>
        LockScreen,
        UnlockScreen,
        LockStatusUpdate,
        NavigateWebPage,
        LockPageRefresh,
        LockPageRefreshEnabled,
        ExitApplication,
        Shutdown,
        Restart,
        Sleep,
        Hibernate,
        Lock,
        Logoff
    }

    [DataContract]
    public class SignalRResponse
    {
        [DataMember] public Guid SenderId { get; set; }
        [DataMember] public Guid TargetId { get; set; }
        [DataMember] public Guid RequestId { get; set; }
        [DataMember] public string Message { get; set; } = string.Empty;
        [DataMember] public bool RequestSuccessful { get; set; }
    }
}
