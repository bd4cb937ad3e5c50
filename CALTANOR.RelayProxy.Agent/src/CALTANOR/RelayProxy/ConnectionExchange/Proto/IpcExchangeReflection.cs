/*
 * Builds the protobuf file descriptor for the supervisor IPC messages once per process and exposes
 * it through a read-only property. The static constructor decodes the embedded descriptor bytes
 * and links them to the well-known Empty descriptor they import. It then maps each message to its
 * generated CLR type, its parser and the property names that protobuf reflection uses to read and
 * write its fields.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace CALTANOR.RelayProxy.ConnectionExchange.Proto {

  /// <summary>Holder for reflection information generated from SupervisorIpcExchange.proto</summary>
  public static partial class IpcExchangeReflection {

    #region Descriptor
    /// <summary>File descriptor for SupervisorIpcExchange.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Callers never see this as null, because the runtime runs the static constructor before the
      // first access to any static member.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only by the static constructor and never changed afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once per process, so every reader shares one descriptor instance. If decoding or
    /// building throws here, the runtime wraps the error in a TypeInitializationException, and
    /// every later use of this type fails the same way.
    /// </summary>
    static IpcExchangeReflection() {
      // Joins the text pieces into one base64 string and decodes it into the serialized descriptor
      // that FromGeneratedCode parses. The text must stay byte-for-byte intact.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChxTdXBlcnZpc29yL0lwY0V4Y2hhbmdlLnByb3RvEidDTUkuUmVsYXlQcm94",
            "eS5Db25uZWN0aW9uRXhjaGFuZ2UuUHJvdG8aG2dvb2dsZS9wcm90b2J1Zi9l",
            "bXB0eS5wcm90byI4Cg5BZ2VudEluc3RhbGxlchIPCgdWZXJzaW9uGAEgASgJ",
            "EhUKDWluc3RhbGxlclBhdGgYAiABKAkiSgoZU3VwZXJ2aXNvck9wZXJhdGlv",
            "blJlc3VsdBIPCgdTdWNjZXNzGAEgASgIEhIKBUVycm9yGAIgASgJSACIAQFC",
            "CAoGX0Vycm9yIkMKD1NlcnZpY2VVc2VySW5mbxIQCghVc2VybmFtZRgBIAEo",
            "CRITCgZEb21haW4YAiABKAlIAIgBAUIJCgdfRG9tYWluIlEKC1NlcnZpY2VV",
            "c2VyEhAKCFVzZXJuYW1lGAEgASgJEhAKCFBhc3N3b3JkGAIgASgJEhMKBkRv",
            "bWFpbhgDIAEoCUgAiAEBQgkKB19Eb21haW4iSAoUV2ViSW50ZXJmYWNlU2hv",
            "cnRjdXQSEAoIQWdlbnRVcmwYASABKAkSDAoETmFtZRgCIAEoCRIQCghJY29u",
            "UGF0aBgDIAEoCSJ5ChVTZXJ2aWNlUmVzdGFydE9wdGlvbnMSGwoOVGltZW91",
            "dFNlY29uZHMYASABKAVIAIgBARIVCg1LaWxsT25UaW1lb3V0GAIgASgIEhkK",
            "EVJlc3RhcnRTdXBlcnZpc29yGAMgASgIQhEKD19UaW1lb3V0U2Vjb25kcyJk",
            "ChBBZ2VudFNlcnZpY2VVc2VyEkcKBFVzZXIYASABKAsyNC5DTUkuUmVsYXlQ",
            "cm94eS5Db25uZWN0aW9uRXhjaGFuZ2UuUHJvdG8uU2VydmljZVVzZXJIAIgB",
            "AUIHCgVfVXNlciJ4ChBBZ2VudFNlcnZpY2VJbmZvEksKBFVzZXIYASABKAsy",
            "OC5DTUkuUmVsYXlQcm94eS5Db25uZWN0aW9uRXhjaGFuZ2UuUHJvdG8uU2Vy",
            "dmljZVVzZXJJbmZvSACIAQESDgoGRXhpc3RzGAIgASgIQgcKBV9Vc2VyMtQG",
            "ChRTdXBlcnZpc29ySXBjU2VydmljZRKZAQoTUmVzdGFydEFnZW50U2Vydmlj",
            "ZRI+LkNNSS5SZWxheVByb3h5LkNvbm5lY3Rpb25FeGNoYW5nZS5Qcm90by5T",
            "ZXJ2aWNlUmVzdGFydE9wdGlvbnMaQi5DTUkuUmVsYXlQcm94eS5Db25uZWN0",
            "aW9uRXhjaGFuZ2UuUHJvdG8uU3VwZXJ2aXNvck9wZXJhdGlvblJlc3VsdBKS",
            "AQoTSW5zdGFsbEFnZW50VmVyc2lvbhI3LkNNSS5SZWxheVByb3h5LkNvbm5l",
            "Y3Rpb25FeGNoYW5nZS5Qcm90by5BZ2VudEluc3RhbGxlchpCLkNNSS5SZWxh",
            "eVByb3h5LkNvbm5lY3Rpb25FeGNoYW5nZS5Qcm90by5TdXBlcnZpc29yT3Bl",
            "cmF0aW9uUmVzdWx0EmgKE0dldEFnZW50U2VydmljZUluZm8SFi5nb29nbGUu",
            "cHJvdG9idWYuRW1wdHkaOS5DTUkuUmVsYXlQcm94eS5Db25uZWN0aW9uRXhj",
            "aGFuZ2UuUHJvdG8uQWdlbnRTZXJ2aWNlSW5mbxKWAQoVU2V0Q3VycmVudFNl",
            "cnZpY2VVc2VyEjkuQ01JLlJlbGF5UHJveHkuQ29ubmVjdGlvbkV4Y2hhbmdl",
            "LlByb3RvLkFnZW50U2VydmljZVVzZXIaQi5DTUkuUmVsYXlQcm94eS5Db25u",
            "ZWN0aW9uRXhjaGFuZ2UuUHJvdG8uU3VwZXJ2aXNvck9wZXJhdGlvblJlc3Vs",
            "dBKcAQoXU2V0V2ViSW50ZXJmYWNlU2hvcnRjdXQSPS5DTUkuUmVsYXlQcm94",
            "eS5Db25uZWN0aW9uRXhjaGFuZ2UuUHJvdG8uV2ViSW50ZXJmYWNlU2hvcnRj",
            "dXQaQi5DTUkuUmVsYXlQcm94eS5Db25uZWN0aW9uRXhjaGFuZ2UuUHJvdG8u",
            "U3VwZXJ2aXNvck9wZXJhdGlvblJlc3VsdBJpCgtDaGVja0hlYWx0aBIWLmdv",
            "b2dsZS5wcm90b2J1Zi5FbXB0eRpCLkNNSS5SZWxheVByb3h5LkNvbm5lY3Rp",
            "b25FeGNoYW5nZS5Qcm90by5TdXBlcnZpc29yT3BlcmF0aW9uUmVzdWx0YgZw",
            "cm90bzM="));
      // The dependency array lists the Empty descriptor that these definitions import. The outer
      // type info registers no file-level enums or extensions. Each inner entry pairs a message
      // class with its parser and property names, and the entries must follow the message order in
      // the decoded descriptor. Where the library takes oneof names, six messages pass a single
      // name: Error, Domain twice, TimeoutSeconds, and User twice. AgentInstaller and
      // WebInterfaceShortcut pass null.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::CALTANOR.RelayProxy.ConnectionExchange.Proto.AgentInstaller), global::CALTANOR.RelayProxy.ConnectionExchange.Proto.AgentInstaller.Parser, new[]{ "Version", "InstallerPath" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALTANOR.RelayProxy.ConnectionExchange.Proto.SupervisorOperationResult), global::CALTANOR.RelayProxy.ConnectionExchange.Proto.SupervisorOperationResult.Parser, new[]{ "Success", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALTANOR.RelayProxy.ConnectionExchange.Proto.ServiceUserInfo), global::CALTANOR.RelayProxy.ConnectionExchange.Proto.ServiceUserInfo.Parser, new[]{ "Username", "Domain" }, new[]{ "Domain" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALTANOR.RelayProxy.ConnectionExchange.Proto.ServiceUser), global::CALTANOR.RelayProxy.ConnectionExchange.Proto.ServiceUser.Parser, new[]{ "Username", "Password", "Domain" }, new[]{ "Domain" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALTANOR.RelayProxy.ConnectionExchange.Proto.WebInterfaceShortcut), global::CALTANOR.RelayProxy.ConnectionExchange.Proto.WebInterfaceShortcut.Parser, new[]{ "AgentUrl", "Name", "IconPath" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALTANOR.RelayProxy.ConnectionExchange.Proto.ServiceRestartOptions), global::CALTANOR.RelayProxy.ConnectionExchange.Proto.ServiceRestartOptions.Parser, new[]{ "TimeoutSeconds", "KillOnTimeout", "RestartSupervisor" }, new[]{ "TimeoutSeconds" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALTANOR.RelayProxy.ConnectionExchange.Proto.AgentServiceUser), global::CALTANOR.RelayProxy.ConnectionExchange.Proto.AgentServiceUser.Parser, new[]{ "User" }, new[]{ "User" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALTANOR.RelayProxy.ConnectionExchange.Proto.AgentServiceInfo), global::CALTANOR.RelayProxy.ConnectionExchange.Proto.AgentServiceInfo.Parser, new[]{ "User", "Exists" }, new[]{ "User" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
