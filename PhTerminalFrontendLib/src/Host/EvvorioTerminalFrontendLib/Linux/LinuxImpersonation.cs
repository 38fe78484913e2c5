using Proxy.Mono.Utility.EvvorioLog;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;

// Linux-specific PAM authentication implementation
internal class LinuxImpersonation : ITerminalImpersonation, IDisposable {
    private const int PAM_SUCCESS = 0;
    private const int PAM_PROMPT_ECHO_OFF = 1;
    private const int PAM_PROMPT_ECHO_ON = 2;
    private const int PAM_ERROR_MSG = 3;
    private const int PAM_TEXT_INFO = 4;

    // PAM delegate for conversation callback
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int PamConversationDelegate(int num_msg, nint msg, out nint resp, nint appdata_ptr);

    // PAM conversation structure
    [StructLayout(LayoutKind.Sequential)]
    private struct pam_conv {
        public PamConversationDelegate conv;
        public nint appdata_ptr;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct pam_message {
        public int msg_style;
        public nint msg;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct pam_response {
        public nint resp;
        public int resp_retcode;
    }

    // PAM API functions
    [DllImport("libpam.so.0")]
    private static extern int pam_start(string service_name, string user, ref pam_conv conv, out nint pamh);

    [DllImport("libpam.so.0")]
    private static extern int pam_authenticate(nint pamh, int flags);

    [DllImport("libpam.so.0")]
    private static extern int pam_end(nint pamh, int pam_status);

    [DllImport("libpam.so.0")]
    private static extern nint pam_strerror(nint pamh, int errnum);

    private string _currentPassword;
    InstanceLogger instanceLogger;

    public string User, Home = "", Shell = "";
    private string ResolvedUser = "";  // Store resolved username (with DOMAIN\ or domain\)
    public uint Uid;
    public uint Gid;

    // Constructors for PAM impersonation
    public LinuxImpersonation() {
    }

    public LinuxImpersonation(string user, uint uid, uint gid, string home, string shell, string? resolvedUser = null) {
        User = user;
        Uid = uid;
        Gid = gid;
        Home = home;
        Shell = shell;
        ResolvedUser = resolvedUser ?? user;  // Use user if resolvedUser not provided
    }

    public LinuxImpersonation(string username) {
        // Automatically strip domain prefix for PAM authentication
        User = GetPamUserName(username);
        (ResolvedUser, Uid, Gid, Home, Shell) = ProcessApi.GetUserInfo(User);
    }

    public LinuxImpersonation(string username, string password) {
        User = GetPamUserName(username);
        if (AuthenticateUser(User, password)) {
            (ResolvedUser, Uid, Gid, Home, Shell) = ProcessApi.GetUserInfo(User);
        }
    }

    public ITerminalImpersonation Clone(bool elevated = false) {
        return new LinuxImpersonation(User, Uid, Gid, Home, Shell, ResolvedUser);
    }

    // Properties for PAM impersonation
    public bool IsElevated => false;  // Not applicable for PAM

    // Methods for PAM impersonation
    public void TryToElevate() {
        // Not applicable for PAM
    }

    public Task RunImpersonatedAsync(Func<Task> func) => Task.CompletedTask;
    public Task<T> RunImpersonatedAsync<T>(Func<Task<T>> func) => Task.FromResult<T>(default(T));

    public static bool CheckPrivilege(IntPtr token, string sePrivilege) {
        // Not applicable for PAM
        return true;
    }

    // Properties
    public string UserName => ResolvedUser; // Return resolved username (with DOMAIN\ or domain\ prefix)
    public string UserHome => Home;
    public string UserShell => Shell;

    private string GetPamErrorString(nint pamh, int errnum) {
        return Marshal.PtrToStringAnsi(pam_strerror(pamh, errnum))!;
    }

    private bool AuthenticateUser(string username, string password) {
        // Create conversation structure
        var conv = new pam_conv {
            conv = PamConvFunction,
            appdata_ptr = IntPtr.Zero
        };

        // Start PAM transaction
        int result = pam_start("login", username, ref conv, out nint pamh);
        if (result != PAM_SUCCESS) {
            throw new Exception($"pam_start returned error code {result} - {GetPamErrorString(IntPtr.Zero, result)}");
        }

        // Set password for conversation callback
        _currentPassword = password;

        result = pam_authenticate(pamh, 0);

        // Clear password
        _currentPassword = null;

        // End PAM transaction
        pam_end(pamh, result);
        // The conversation delegate must outlive every native call that can reach it.
        GC.KeepAlive(conv.conv);

        // The handle is freed by pam_end, so the error text is looked up without it.
        if (result != PAM_SUCCESS) {
            throw new Exception($"pam_authenticate returned error code {result} - {GetPamErrorString(IntPtr.Zero, result)}");
        }
        return true;
    }

    private int PamConvFunction(int num_msg, nint msg, out nint resp, nint appdata_ptr) {
        resp = IntPtr.Zero;
        try {
            resp = Marshal.AllocHGlobal(Marshal.SizeOf<pam_response>() * num_msg);
            var responses = new pam_response[num_msg];

            for (int i = 0; i < num_msg; i++) {
                var messagePtr = Marshal.ReadIntPtr(msg, i * IntPtr.Size);
                var message = Marshal.PtrToStructure<pam_message>(messagePtr);

                switch (message.msg_style) {
                    case PAM_PROMPT_ECHO_OFF:
                        responses[i].resp = Marshal.StringToHGlobalAnsi(_currentPassword);
                        responses[i].resp_retcode = 0;
                        break;
                    case PAM_PROMPT_ECHO_ON:
                        responses[i].resp = Marshal.StringToHGlobalAnsi("");
                        responses[i].resp_retcode = 0;
                        break;
                    case PAM_ERROR_MSG:
                    case PAM_TEXT_INFO:
                        responses[i].resp = IntPtr.Zero;
                        responses[i].resp_retcode = 0;
                        break;
                    default:
                        responses[i].resp = IntPtr.Zero;
                        responses[i].resp_retcode = 0;
                        break;
                }
            }

            for (int i = 0; i < num_msg; i++) {
                Marshal.StructureToPtr(responses[i], IntPtr.Add(resp, i * Marshal.SizeOf<pam_response>()), false);
            }
            return PAM_SUCCESS;
        } catch {
            return -1;
        }
    }

    // Static helper methods for PAM username handling
    private static string GetPamUserName(string fullUsername) {
        if (string.IsNullOrEmpty(fullUsername))
            return fullUsername;

        // PAM authentication requires just the username without domain prefix
        // Handle both DOMAIN\user and domain\user formats
        int slashIndex = fullUsername.IndexOf('\\');
        if (slashIndex >= 0 && (slashIndex + 1) < fullUsername.Length)
            return fullUsername.Substring(slashIndex + 1);

        // Also handle user@domain format
        int atIndex = fullUsername.IndexOf('@');
        if (atIndex > 0)
            return fullUsername.Substring(0, atIndex);

        return fullUsername;
    }

    public void Dispose() { }

    private InstanceLogger Log => instanceLogger ??= new InstanceLogger(Debug.Log, this);
}
