/*
 * Treats an empty user name as root, and UserName reports such a process as "root" to match.
 */
using System;

namespace LinuxUtils;

public class User
{
    public static bool IsRoot
    {
        get {
            return Environment.UserName.Length == 0 || Environment.UserName == "root";
        }
    }

    public static string UserName
    {
        get {
            if (Environment.UserName.Length > 0) {
                return Environment.UserName;
            }
            return "root";
        }
    }
}
