/*
 * Holds shared HttpClient instances for the API, each with the configured base address, a JSON
 * Accept header and its own timeout. Http, FileHttp and SyncHttp go through UnauthorizedHandler,
 * and SetBearer and ClearBearer update all three together. AnonymousHttp bypasses the handler and
 * never receives a bearer header.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace alteNor.Helpers;

internal static class ApiClient
{
  /// <summary>
  /// Declared before the client properties so it is set before Create reads it, because static
  /// initializers run in textual order.
  /// </summary>
  private static readonly Uri BaseUri = AppConfiguration.ApiBaseUri;

  public static HttpClient Http { get; } = Create(TimeSpan.FromSeconds(30));
  public static HttpClient FileHttp { get; } = Create(TimeSpan.FromMinutes(5));
  public static HttpClient SyncHttp { get; } = Create(TimeSpan.FromMinutes(2));
  public static HttpClient AnonymousHttp { get; } = CreateAnonymous(TimeSpan.FromSeconds(30));

  public static void ClearBearer()
  {
    Http.DefaultRequestHeaders.Authorization = null;
    FileHttp.DefaultRequestHeaders.Authorization = null;
    SyncHttp.DefaultRequestHeaders.Authorization = null;
  }

  private static HttpClient Create(TimeSpan timeout)
  {
    var handler = new UnauthorizedHandler(new HttpClientHandler());
    var client = new HttpClient(handler)
    {
      BaseAddress = BaseUri,
      Timeout = timeout
    };
    client.DefaultRequestHeaders.Accept.Clear();
    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    return client;
  }

  private static HttpClient CreateAnonymous(TimeSpan timeout)
  {
    var handler = new HttpClientHandler();
    var client = new HttpClient(handler)
    {
      BaseAddress = BaseUri,
      Timeout = timeout
    };
    client.DefaultRequestHeaders.Accept.Clear();
    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    return client;
  }

  /// <summary>
  /// A blank token clears the header on all three clients, as ClearBearer does.
  /// </summary>
  public static void SetBearer(string token)
  {
    if (string.IsNullOrWhiteSpace(token))
    {
      Http.DefaultRequestHeaders.Authorization = null;
      FileHttp.DefaultRequestHeaders.Authorization = null;
      SyncHttp.DefaultRequestHeaders.Authorization = null;
      return;
    }

    // One header instance is shared by all three clients.
    var header = new AuthenticationHeaderValue("Bearer", token);
    Http.DefaultRequestHeaders.Authorization = header;
    FileHttp.DefaultRequestHeaders.Authorization = header;
    SyncHttp.DefaultRequestHeaders.Authorization = header;
  }
}
