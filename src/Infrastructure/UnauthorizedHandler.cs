/*
 * Passes each request to the inner handler and raises the static OnUnauthorized event whenever the
 * response is 401, then returns the response unchanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace alteNor.Helpers;

internal class UnauthorizedHandler : DelegatingHandler
{
  /// <summary>
  /// Static, so subscribers hear 401s from every instance.
  /// </summary>
  public static event Action? OnUnauthorized;

  public UnauthorizedHandler(HttpMessageHandler innerHandler) : base(innerHandler)
  {
  }

  protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
  {
    var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    if (response.StatusCode == HttpStatusCode.Unauthorized)
      OnUnauthorized?.Invoke();
    return response;
  }
}
