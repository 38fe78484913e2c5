/*
 * Resolves log and log-config folders, using system paths under /var, /etc or "/" when User.IsRoot
 * holds and paths under HOME otherwise. It also creates a folder and sets its mode by running
 * chmod. The settings and content paths are fixed whoever the user is.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace LinuxUtils;

public class Dirs
{
    public static string AppName = "com.brisarix";
    public static string SettingsDirectory = "/var/tmp/com.brisarix";
    public static string ContentRootDirectory = "/var/tmp/com.brisarix/content_root";

    public static string LogsDirectory {
        get {
            if (User.IsRoot) {
                return Path.Combine("/", "var", "log", AppName);
            }
            // With HOME "/home/ann" this yields "/home/ann/.local/share/com.brisarix/logs"; for
            // root, Home is "/" and the root branch above applies instead.
            return Path.Combine([Home, ".local", "share", AppName, "logs"]);
        }
    }
    /// <summary>
    /// Same result as UserLogConfigDirectory: with HOME "/home/ann" it is
    /// "/home/ann/.config/com.brisarix".
    /// </summary>
    public static string LogConfigDirectory {
        get {
            if (User.IsRoot) {
                return Path.Combine("/", "etc", AppName);
            }
            return Path.Combine(Home, ".config", AppName);
        }
    }

    public static string SystemLogConfigDirectory
    {
        get {
            return Path.Combine("/", "etc", AppName);
        }
    }

    public static string UserLogConfigDirectory
    {
        get {
            if (User.IsRoot) {
                return Path.Combine("/", "etc", AppName);
            }
            return Path.Combine(Home, ".config", AppName);
        }
    }



    public static string Home
    {
        get {
            if (User.IsRoot) {
                return "/";
            }
            // Root never reaches this read, so only non-root callers can hit these exceptions.
            string home = Environment.GetEnvironmentVariable("HOME") ?? throw new Exception("HOME environment variable is not set");
            // Catches a HOME set to the empty string, which the null check lets through.
            if (string.IsNullOrEmpty(home)) {
                throw new Exception("HOME environment variable is not set");
            }
            return home;
        }
    }


    public static void MakeSureDirectoryExistsAndHasPermissions(string path, string permissions)
    {
        // The mode is applied only when this call creates the folder; an existing folder keeps its
        // mode.
        if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path);
            var startInfo = new ProcessStartInfo("chmod");
            startInfo.ArgumentList.Add(permissions);
            startInfo.ArgumentList.Add(path);
            using var chmod = Process.Start(startInfo);
            // Waiting means the mode is set before the caller writes into the folder.
            chmod?.WaitForExit();
        }
    }
}
