/*
 * Prepares a string for comparison: lowercased when comparison isn't strict, returned unchanged
 * when it is.
 */
namespace Jalvavik.Api.Auth.Identity.Abstract;

public static class PermissionStrExtension
{
    public static string GetCompareStr(this string input, bool strictCompare)
    {
        if (!strictCompare)
        {
            return input.ToLower();
        }

        return input;
    }
}
