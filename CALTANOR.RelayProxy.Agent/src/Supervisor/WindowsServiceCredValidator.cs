/*
 * Checks Windows account credentials by attempting a service-type logon with LogonUser and maps
 * the resulting Win32 error to a message. When the only obstacle is a missing logon-as-service
 * right, it grants SeServiceLogonRight to the account through the LSA policy APIs and tries the
 * logon once more. Results come back as a success flag plus a message, and exceptions are caught
 * and turned into failure results instead of being thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.ConnectionExchange.Proto;

// ReSharper disable once InconsistentNaming
// ReSharper disable once IdentifierTypo
namespace CALTANOR.RelayProxy.Agent.Supervisor;

public class WindowsServiceCredValidator : ICredentialsValidator<ServiceUser>
{
    /// <summary>
    /// Field order and types mirror the native LSA structures because they are passed by reference
    /// to advapi32; GrantLogonAsServiceRight passes zeroed default instances.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public int Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LSA_UNICODE_STRING
    {
        /// <summary>
        /// Length and MaximumLength count bytes, not characters; GrantLogonAsServiceRight shows the
        /// worked values.
        /// </summary>
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    private const int LOGON32_PROVIDER_DEFAULT = 0;
    /// <summary>
    /// Service logon type, which needs the account to hold the right named by
    /// SE_SERVICE_LOGON_NAME; this is why ERROR_LOGON_TYPE_NOT_GRANTED leads to granting that
    /// right.
    /// </summary>
    private const int LOGON32_AS_SERVICE = 5;

    private const int POLICY_ALL_ACCESS = 0x000F0FFF;

    private const string SE_SERVICE_LOGON_NAME = "SeServiceLogonRight";

    private const int SUCCESS = 0;
    private const int ERROR_LOGON_FAILURE = 1326;
    private const int ERROR_ACCOUNT_DISABLED = 1331;
    private const int ERROR_LOGON_TYPE_NOT_GRANTED = 1385;
    private const int ERROR_PASSWORD_MUST_CHANGE = 1907;
    private const int ERROR_NO_SUCH_USER = 1985;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int LsaOpenPolicy(
        ref LSA_UNICODE_STRING systemName,
        ref LSA_OBJECT_ATTRIBUTES objectAttributes,
        int desiredAccess,
        out IntPtr policyHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int LsaAddAccountRights(
        IntPtr policyHandle,
        IntPtr accountSid,
        LSA_UNICODE_STRING[] userRights,
        int countOfRights);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int LsaClose(IntPtr policyHandle);

    [DllImport("advapi32.dll")]
    private static extern int LsaNtStatusToWinError(int status);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(
        string username,
        string domain,
        string password,
        int logonType,
        int logonProvider,
        out IntPtr token);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern bool CloseHandle(IntPtr handle);

    public (bool, string?) ValidateCredentials(ServiceUser credentials)
    {
        IntPtr loginHandle = IntPtr.Zero;
        try
        {
            // With a domain the name is qualified, so domain CORP and user svc give CORP\svc; a
            // null domain leaves the bare name.
            var fullUsername = credentials.Domain == null
                ? credentials.Username
                : credentials.Domain + '\\' + credentials.Username;

            // Resolving the SID first means an unknown account ends in the
            // IdentityNotMappedException handler before any logon is attempted.
            var accountSid = (SecurityIdentifier)new NTAccount(fullUsername)
                .Translate(typeof(SecurityIdentifier));
            if (accountSid == null)
            {
                return (false, "Unable to translate user " + credentials.Username + " to a SecurityIdentifier");
            }
            
            var logonResult = TestLogin(out loginHandle, credentials);
            // Only this error leads to granting the right and one retry; any other failure is
            // reported from the first attempt.
            if (logonResult == ERROR_LOGON_TYPE_NOT_GRANTED)
            {
                GrantLogonAsServiceRight(accountSid);
                // A handle from the first attempt is closed before the retry overwrites the out
                // parameter.
                if (loginHandle != IntPtr.Zero)
                {
                    CloseHandle(loginHandle);
                }
                logonResult = TestLogin(out loginHandle, credentials);
            }

            // If the retry still fails with ERROR_LOGON_TYPE_NOT_GRANTED, the matching case
            // reports the missing right.
            switch (logonResult)
            {
                case 0: // SUCCESS
                    return (true, null);

                case ERROR_NO_SUCH_USER:
                    return (false, "User " + credentials.Username + " not found");

                case ERROR_PASSWORD_MUST_CHANGE:
                    return (false, "User " + credentials.Username + " must change its password");

                case ERROR_LOGON_TYPE_NOT_GRANTED:
                    return (false, "User " + credentials.Username + " does not have Log on as a Service right");

                case ERROR_LOGON_FAILURE:
                    return (false, "Password for user " + credentials.Username + " is not correct");

                case ERROR_ACCOUNT_DISABLED:
                    return (false, "User " + credentials.Username + " is not enabled");

                default:
                    int lastError = Marshal.GetLastWin32Error();
                    return (false, $"Logon failed with error code: {lastError}.");
            }
        }
        catch (IdentityNotMappedException)
        {
            return (false, "User " + credentials.Username + " not found");
        }
        catch (Exception e)
        {
            return (false, "Exception occurred: " + e.Message);
        }
        finally
        {
            // Closes the token from the last TestLogin call, whether the method returns a result
            // or an exception was caught.
            if (loginHandle != IntPtr.Zero)
            {
                CloseHandle(loginHandle);
            }
        }
    }

    private int TestLogin(out IntPtr tokenHandle, ServiceUser credentials)
    {
        // On success, tokenHandle holds a logon token that the caller must close; the token is
        // used only to confirm that the logon worked.
        var logon32AsService = LogonUser(
            credentials.Username,
            credentials.Domain ?? string.Empty,
            credentials.Password,
            LOGON32_AS_SERVICE,
            LOGON32_PROVIDER_DEFAULT,
            out tokenHandle);

        if (logon32AsService)
        {
            return SUCCESS;
        }

        // The error is read right after LogonUser so that no later API call can replace it;
        // SetLastError on the import is what keeps it available.
        var error = Marshal.GetLastWin32Error();
        return error;
    }

    private static void GrantLogonAsServiceRight(SecurityIdentifier accountSid)
    {
        LSA_UNICODE_STRING systemName = default;
        LSA_OBJECT_ATTRIBUTES objAttrs = default;
        // Zeroed default structures request the policy of the local machine.
        var retVal = LsaOpenPolicy(ref systemName, ref objAttrs, POLICY_ALL_ACCESS, out var policyHandle);
        if (retVal != SUCCESS)
        {
            // LSA calls return NTSTATUS codes, so they are converted to Win32 error numbers for
            // the message.
            throw new InvalidOperationException("LsaOpenPolicy failed: " + LsaNtStatusToWinError(retVal));
        }

        LSA_UNICODE_STRING[] rights = new LSA_UNICODE_STRING[1];
        IntPtr rightPtr = Marshal.StringToHGlobalUni(SE_SERVICE_LOGON_NAME);
        // The right name has 19 characters, giving Length 38 bytes and MaximumLength 40 bytes; the
        // extra 2 bytes hold the terminator that StringToHGlobalUni writes.
        rights[0] = new LSA_UNICODE_STRING
        {
            Buffer = rightPtr,
            Length = (ushort)(SE_SERVICE_LOGON_NAME.Length * UnicodeEncoding.CharSize),
            MaximumLength = (ushort)((SE_SERVICE_LOGON_NAME.Length + 1) * UnicodeEncoding.CharSize)
        };

        // The SID is copied into unmanaged memory because LsaAddAccountRights takes a pointer to
        // its binary form.
        var sidSize = accountSid.BinaryLength;
        var sidBytes = new byte[sidSize];
        accountSid.GetBinaryForm(sidBytes, 0);

        var sidPtr = Marshal.AllocHGlobal(sidSize);
        try
        {
            Marshal.Copy(sidBytes, 0, sidPtr, sidSize);
            
            retVal = LsaAddAccountRights(policyHandle, sidPtr, rights, rights.Length);
            if (retVal != SUCCESS)
            {
                throw new Exception("LsaAddAccountRights failed: " + LsaNtStatusToWinError(retVal));
            }
        }
        finally
        {
            // Both unmanaged buffers and the policy handle are released even when
            // LsaAddAccountRights fails.
            Marshal.FreeHGlobal(sidPtr);
            Marshal.FreeHGlobal(rightPtr);

            LsaClose(policyHandle);
        }
    }
}
