/*
 * Exchanges sync data with another station over HTTP: a ping checks that the peer answers, and an
 * exchange sends local changes made since the last sync with that peer, then applies the package
 * the peer returns. The trimmed host URL is both the request base and the key the sync engine uses
 * to track that peer. Errors inside either call come back as false or a failed result.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace IxdaNo.Data.Local.Sync;

/// <summary>
/// Klient HTTP do łączenia się z innymi stacjami IxdaNo w sieci lokalnej.
/// </summary>
public class LocalSyncClient : ILocalSyncClient
{
    private readonly ISyncEngine _syncEngine;
    private readonly HttpClient _httpClient;

    public LocalSyncClient(ISyncEngine syncEngine, HttpClient? httpClient = null)
    {
        _syncEngine = syncEngine;
        // Without an injected client, requests time out after 20 seconds, and the timeout's
        // exception is then caught by the callers below.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<bool> PingAsync(string hostUrl)
    {
        try
        {
            var cleanUrl = hostUrl.TrimEnd('/');
            var response = await _httpClient.GetAsync($"{cleanUrl}/api/sync/ping");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any exception, such as a timeout or a malformed URL, counts as an unreachable peer.
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<SyncResult> ExchangeWithPeerAsync(string hostUrl, string? token = null)
    {
        var cleanUrl = hostUrl.TrimEnd('/');
        try
        {
            // The last sync time stored for this peer decides which local records go into the
            // outgoing package.
            var lastSyncTime = await _syncEngine.GetLastSyncTimeAsync(cleanUrl);
            var outgoingPackage = await _syncEngine.CreateSyncPackageAsync(lastSyncTime);

            var requestJson = JsonSerializer.Serialize(outgoingPackage);
            var requestContent = new StringContent(requestJson, Encoding.UTF8, "application/json");

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{cleanUrl}/api/sync/exchange")
            {
                Content = requestContent
            };
            if (!string.IsNullOrWhiteSpace(token))
            {
                requestMessage.Headers.Add("X-Sync-Token", token);
            }

            var response = await _httpClient.SendAsync(requestMessage);

            if (!response.IsSuccessStatusCode)
            {
                // The server's error body is included in the message to help diagnosis.
                var errorText = await response.Content.ReadAsStringAsync();
                return new SyncResult
                {
                    Success = false,
                    Message = $"Błąd odpowiedzi od serwera (Kod {(int)response.StatusCode}): {errorText}"
                };
            }

            var responseJson = await response.Content.ReadAsStringAsync();
            var incomingPackage = JsonSerializer.Deserialize<SyncPackage>(responseJson);

            // Deserialize yields null when the body is the JSON literal null.
            if (incomingPackage == null)
            {
                return new SyncResult
                {
                    Success = false,
                    Message = "Otrzymano pustą lub nieprawidłową paczkę od drugiego urządzenia."
                };
            }

            // Zastosuj otrzymane dane na naszej lokalnej bazie
            var result = await _syncEngine.ApplySyncPackageAsync(incomingPackage, cleanUrl);
            // The summary replaces the engine's message only on success, so the engine's failure
            // details are kept.
            if (result.Success)
            {
                result.Message = $"Synchronizacja P2P zakończona sukcesem. Wysłano: {outgoingPackage.TotalItemsCount} rekordów, odebrano i scalono: {incomingPackage.TotalItemsCount} rekordów.";
            }
            return result;
        }
        catch (Exception ex)
        {
            // This message uses the untrimmed address as the caller gave it.
            return new SyncResult
            {
                Success = false,
                Message = $"Nie udało się połączyć z urządzeniem pod adresem {hostUrl}: {ex.Message}"
            };
        }
    }
}
