/*
 * Writes the auth token to both the application resources and local settings, reads it back only
 * from local settings, and removes it from both.
 */
using Microsoft.UI.Xaml;

namespace alteNor.Helpers;

internal static class AppSession
{
  private const string TokenKey = "auth_token";

  public static void SaveToken(string token)
  {
    Application.Current.Resources[TokenKey] = token;
    LocalData.LocalSettings.Values[TokenKey] = token;
  }

  public static string? GetToken()
  {
    // A stored value that is not a string yields null.
    if (LocalData.LocalSettings.Values.TryGetValue(TokenKey, out var value))
      return value as string;
    return null;
  }

  public static void ClearToken()
  {
    LocalData.LocalSettings.Values.Remove(TokenKey);
    Application.Current.Resources.Remove(TokenKey);
  }
}
