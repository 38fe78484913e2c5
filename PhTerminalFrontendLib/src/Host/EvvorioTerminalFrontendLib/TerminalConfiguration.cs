using System;
using System.Threading.Tasks;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    /// <summary>
    /// This class represents the terminal configuration.  Typically it's created and then
    /// used to start TerminalFrontend.
    /// </summary>
    internal class TerminalConfiguration : IDisposable
    {
        public enum ConfigurationOS
        {
            Unknown,
            Windows,
            Linux,
            Mac,
        }
        public enum ImpersonationUserType
        {
            System,
            Console,
            Concrete,
            Anonymous,
        }
        public int TerminalWidth;
        public int TerminalHeight;
        public ConfigurationOS OS;
        public ITerminalImpersonation? SystemUser;
        public ITerminalImpersonation? ConsoleUser;
        public ITerminalImpersonation? ConcreteUser;
        public ITerminalImpersonation AnonymousUser;
        public ImpersonationUserType UserType;
        public bool CanBeSystem;
        public bool CanAdjustSession;
        public TerminalConfiguration(int terminalWidth,
                                    int terminalHeight,
                                    ConfigurationOS os,
                                    ITerminalImpersonation? systemUser,
                                    ITerminalImpersonation? consoleUser,
                                    bool canBeSystem,
                                    bool canAdjustSession)
        {
            if (systemUser == null && consoleUser == null)
            {
                throw new ArgumentNullException("systemUser and consoleUser cannot be both null");
            }
            TerminalWidth = terminalWidth;
            TerminalHeight = terminalHeight;
            OS = os;
            SystemUser = systemUser;
            ConsoleUser = consoleUser;
            ConcreteUser = null;
            AnonymousUser = new Linux.LinuxImpersonation();
            CanBeSystem = canBeSystem;
            CanAdjustSession = canAdjustSession;
            UserType = ImpersonationUserType.Anonymous;
        }

        public bool HasSystemUser
        {
            get
            {
                return SystemUser != null && CanBeSystem;
            }
        }
        public bool HasConsoleUser
        {
            get
            {
                return ConsoleUser != null;
            }
        }

        public void SetImpersonationUserType(ImpersonationUserType userType)
        {
            switch (userType)
            {
                case ImpersonationUserType.System:
                    if (SystemUser == null || !CanBeSystem)
                    {
                        throw new InvalidOperationException("SystemUser is null or can't be used");
                    }
                    break;
                case ImpersonationUserType.Console:
                    if (ConsoleUser == null)
                    {
                        throw new InvalidOperationException("ConsoleUser is null");
                    }
                    break;
                case ImpersonationUserType.Concrete:
                    if (ConcreteUser == null)
                    {
                        throw new InvalidOperationException("ConcreteUser is null");
                    }
                    break;
                default:
                    throw new InvalidOperationException("Invalid UserType");
            }
            UserType = userType;
        }
        public void DisposeConcreteUser()
        {
            if (ConcreteUser != null)
            {
                ConcreteUser.Dispose();
                ConcreteUser = null;
            }
            if (UserType == ImpersonationUserType.Concrete)
            {
                UserType = ImpersonationUserType.Anonymous;
            }
        }
        /// <summary>
        /// Sets the concrete user.  If the concrete user is already set and the new user is not null, an exception is thrown.
        /// To reset the concrete user, set it to null.
        /// </summary>
        /// <param name="concreteUser"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public void SetConcreteUser(ITerminalImpersonation? concreteUser)
        {
            if (ConcreteUser != null && concreteUser != null)
            {
                throw new InvalidOperationException("ConcreteUser is already set. You should dispose it first.");
            }
            ConcreteUser = concreteUser;
            if (ConcreteUser != null)
            {
                UserType = ImpersonationUserType.Concrete;
            }
            else
            {
                if (UserType == ImpersonationUserType.Concrete)
                {
                    UserType = ImpersonationUserType.Anonymous;
                }
            }
        }

        public Task RunImpersonatedAsync(Func<Task> func)
        {
            switch (UserType)
            {
                case ImpersonationUserType.System:
                    return SystemUser!.RunImpersonatedAsync(func);
                case ImpersonationUserType.Console:
                    return ConsoleUser!.RunImpersonatedAsync(func);
                case ImpersonationUserType.Concrete:
                    return ConcreteUser!.RunImpersonatedAsync(func);
                case ImpersonationUserType.Anonymous:
                    return AnonymousUser.RunImpersonatedAsync(func);
                default:
                    throw new InvalidOperationException("Invalid UserType");
            }
        }
        public Task RunImpersonatedAsyncAsUser(Func<Task> func, ImpersonationUserType userType)
        {
            switch (userType)
            {
                case ImpersonationUserType.System:
                    if (SystemUser == null || !CanBeSystem)
                    {
                        throw new InvalidOperationException("SystemUser is null or can't be used");
                    }
                    return SystemUser.RunImpersonatedAsync(func);
                case ImpersonationUserType.Console:
                    if (ConsoleUser == null)
                    {
                        throw new InvalidOperationException("ConsoleUser is null");
                    }
                    return ConsoleUser.RunImpersonatedAsync(func);
                case ImpersonationUserType.Concrete:
                    if (ConcreteUser == null)
                    {
                        throw new InvalidOperationException("ConcreteUser is null");
                    }
                    return ConcreteUser.RunImpersonatedAsync(func);
                case ImpersonationUserType.Anonymous:
                    return AnonymousUser.RunImpersonatedAsync(func);
                default:
                    throw new InvalidOperationException("Invalid UserType");
            }
        }

        public ITerminalImpersonation GetImpersonationUser()
        {
            switch (UserType)
            {
                case ImpersonationUserType.System:
                    return SystemUser!.Clone(false);
                case ImpersonationUserType.Console:
                    return ConsoleUser!.Clone(false);
                case ImpersonationUserType.Concrete:
                    return ConcreteUser!.Clone(false);
                case ImpersonationUserType.Anonymous:
                    return AnonymousUser.Clone(false);
                default:
                    throw new InvalidOperationException("Invalid UserType");
            }
        }
        public ITerminalImpersonation GetImpersonationUserRef()
        {
            switch (UserType)
            {
                case ImpersonationUserType.System:
                    return SystemUser!;
                case ImpersonationUserType.Console:
                    return ConsoleUser!;
                case ImpersonationUserType.Concrete:
                    return ConcreteUser!;
                case ImpersonationUserType.Anonymous:
                    return AnonymousUser;
                default:
                    throw new InvalidOperationException("Invalid UserType");
            }
        }

        public void Dispose()
        {
            if (SystemUser != null)
            {
                SystemUser.Dispose();
                SystemUser = null;
            }
            if (ConsoleUser != null)
            {
                ConsoleUser.Dispose();
                ConsoleUser = null;
            }
            if (ConcreteUser != null)
            {
                ConcreteUser.Dispose();
                ConcreteUser = null;
            }
            if (AnonymousUser != null)
            {
                AnonymousUser.Dispose();
                AnonymousUser = null!;
            }
        }
    }
}
