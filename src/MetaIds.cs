/*
 * Fixed Guid identifiers, one for each daemon entity type that has a GetPrimaryKeyRecord overload,
 * named after those entities. Each is a static field set once, when the class is first
 * initialized.
 */
using Briraria.Platform.Metadata.Attributes;
using System;

namespace Briraria.Platform.Daemon
{
    [StaticAttribute]
    [SharedAttribute]
    public static class MetaIds
    {
        #region constants

/// <summary>
/// Each value is parsed from its string by the Guid constructor during type initialization, so a
/// malformed string would throw there and make every field of the class unusable.
/// </summary>
public static Guid AppHostInstance = new Guid("e20b3161-593a-4dc0-a36f-caa51d9effff");
public static Guid AppHostConfig = new Guid("ed935284-72a4-47d7-a570-df4c91f88333");
public static Guid AppHostConfigDaemonType = new Guid("18a929ac-ee32-4498-a2a6-9e1e6bdf6cb6");
public static Guid AppHostVirtual = new Guid("1f7c38dc-553a-472b-84a4-1acc4a671ef8");
public static Guid AppHostAssignedInstance = new Guid("f98fc531-daba-454b-a94f-fa79a607e4db");
public static Guid AppHostPulse = new Guid("3c35054b-ed81-4c60-805e-a49bfe872c23");
public static Guid DaemonGroup = new Guid("a7cd83be-d363-4744-bd76-822e6fa4e6e8");
public static Guid DaemonType = new Guid("a51c7a2f-32c3-4e54-ae1b-6a65728d1ea6");
public static Guid DaemonTypeVersion = new Guid("9c487182-9da3-40d2-90e9-a7d96bbc4daa");
public static Guid DaemonInstance = new Guid("dff2e068-245e-4438-9bff-44bef6ef63bf");
public static Guid DaemonInstanceBind = new Guid("05301985-14cb-4fbc-801d-78fba708c369");
        #endregion
    }
}
