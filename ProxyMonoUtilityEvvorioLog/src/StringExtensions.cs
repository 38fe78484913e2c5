using System;

namespace Proxy.Mono.Utility
{
  public static class StringExtensions
  {
    public static bool EqualsNoCase(this string value, string other)
    {
      return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }
  }
}
