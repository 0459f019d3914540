/*
 * Holds one account's session with a media server. It builds API and playback URIs that embed the
 * account's username and password, and gates each request behind an authorization window that can
 * be renewed or revoked for good. It follows media redirects, checking every hop before use. When
 * StoreContentPolicy is enabled, it also tracks titles and episodes recorded as blocked, and
 * refuses strings or addresses that reveal the credentials or the server host. RenewAuthorization
 * must run before any request succeeds, because the deadline starts at zero.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace LorneLin.Core;

public sealed partial class SourceSession
{
    public PlaybackQuality Quality { get; } = new();
    /// <summary>
    /// These sets are null when the policy is disabled; the record methods then do nothing through
    /// ?. and the lookups report false.
    /// </summary>
    private readonly ConcurrentDictionary<(MediaKind Kind,long Id),byte> storeTitles = StoreContentPolicy.Enabled?new():null;
    private readonly ConcurrentDictionary<long,byte> storeEpisodes = StoreContentPolicy.Enabled?new():null;
    internal bool StoreFamilyVerified { get; private set; }
    internal bool StoreFilteredVerified { get; private set; }
    /// <summary>
    /// Exactly one of the two flags is true after this call.
    /// </summary>
    internal void SetStoreVerification(bool filtered){StoreFamilyVerified=!filtered;StoreFilteredVerified=filtered;}
    private long deadline;private int revoked;
    /// <summary>
    /// The deadline is in Stopwatch ticks and starts at zero, so this is false until the first
    /// renewal.
    /// </summary>
    public bool IsAuthorized=>Volatile.Read(ref revoked)==0&&Stopwatch.GetTimestamp()<Interlocked.Read(ref deadline);
    /// <summary>
    /// Accepts 1 to 600 seconds; for example, 30 sets the deadline to now plus 30 times Frequency
    /// ticks. Once revoked, every renewal throws.
    /// </summary>
    internal void RenewAuthorization(int seconds){if(seconds<1||seconds>600||Volatile.Read(ref revoked)!=0)throw new AccessRevokedException();Interlocked.Exchange(ref deadline,Stopwatch.GetTimestamp()+seconds*Stopwatch.Frequency);}
    /// <summary>
    /// Nothing resets revoked, so revocation is permanent for this instance.
    /// </summary>
    public void Revoke()=>Interlocked.Exchange(ref revoked,1);
    public void EnsureAuthorized(){if(!IsAuthorized)throw new AccessRevokedException();}
    public Uri Server{get;}public string ProfileId{get;} internal string ServerId{get;}

    readonly string user;readonly string pass;
    readonly Regex secrets;
    internal SourceSession(Uri server,string serverId,string user,string pass)
    {
        Server=server;ServerId=serverId;ProfileId=CatalogRules.KeyHash(serverId+"\0"+user);this.user=user;this.pass=pass;
        // Matches "username=<user>" after ?, & or /, ended by a separator or the end, optionally
        // followed by "password=<pass>". Both values are escaped so they match literally, and the
        // 100 ms timeout is treated as a match by StoreBlocked.
        secrets=new(@"([?&/])username=" + Regex.Escape(user) + @"([?&/]|$)(password=" + Regex.Escape(pass) + @"([?&/]|$))?",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100));
    }

    internal Uri BuildRequestUri(string action,params(string Name,string Value)[] values)
    {
        EnsureAuthorized();
        IEnumerable<(string Name,string Value)> pairs=new (string Name,string Value)[]{("username",user),("password",pass)};
        // With an empty action only the credentials are sent and values are ignored; otherwise the
        // result looks like
        // player_api.php?username=..&password=..&action=get_series&category_id=5.
        if(action.Length!=0)pairs=pairs.Append(("action",action)).Concat(values);
        string q=string.Join("&",pairs.Select(pair=>Uri.EscapeDataString(pair.Name)+"="+Uri.EscapeDataString(pair.Value)));
        return new Uri(Server,"player_api.php?"+q);
    }

    
    public Uri Play(CatalogItem item,LiveFormat liveFormat,Episode episode=null)
    {
        EnsureAuthorized();
        if(!StoreAllows(item,episode))throw new PlayerException("This title cannot be played on this device.");
        // Tuple of path segment, numeric id and extension; series items need an episode and use
        // the episode's own id and extension.
        var path=item.Kind switch
        {
            MediaKind.Live=>("live",item.Id,liveFormat==LiveFormat.Ts?"ts":"m3u8"),
            MediaKind.Movie=>("movie",item.Id,item.Extension),
            MediaKind.Series when episode!=null=>("series",episode.Id,episode.Extension),
            _=>throw new PlayerException("That item is not playable.")
        };
        // The id must be positive and the extension 1 to 8 letters or digits, so it cannot carry a
        // slash, dot or query character.
        if(path.Item2<1||!Extension().IsMatch(path.Item3))throw new PlayerException("The server returned an invalid playback location.");
        string escapedUser=Uri.EscapeDataString(user),escapedPass=Uri.EscapeDataString(pass);
        // For example, a movie with id 42 and extension mp4 gives movie/<user>/<pass>/42.mp4
        // relative to Server.
        return new(Server,FormattableString.Invariant($"{path.Item1}/{escapedUser}/{escapedPass}/{path.Item2}.{path.Item3}"));
    }

    [GeneratedRegex("^[a-z0-9]{1,8}$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)] private static partial Regex Extension();

    public async Task<Uri> ResolveVideoAsync(HttpClient http,Uri source,CancellationToken token)
    {
        // Requests bytes 0-0, keeps only the final address after redirects, and disposes the
        // response.
        var (address,response,_)=await FetchMediaResponseAsync(http,source,new(0,0),token).ConfigureAwait(false);
        using(response)return address;
    }

    public Task<HttpMediaConnection> OpenMediaAsync(HttpClient http,Uri source,bool live,CancellationToken token,bool shortStart=false)=>HttpMediaConnection.Connect(this,http,source,live,token,shortStart);

    internal async Task<(Uri Address,HttpResponseMessage Response,bool Seekable)> FetchMediaResponseAsync(HttpClient client,Uri source,System.Net.Http.Headers.RangeHeaderValue? range,CancellationToken token,bool shortStart=false)
    {
        // The source must be absolute with no user info. Under the policy, a non-short start must
        // lie under Server. An address off the server is accepted only for a short start, and only
        // when it is publicly routable and not StoreBlocked.
        EnsureAuthorized();if(!source.IsAbsoluteUri||source.UserInfo.Length!=0||StoreContentPolicy.Enabled&&!shortStart&&!Server.IsBaseOf(source)||!IsServerAddress(source)&&(!shortStart||!IsPubliclyRoutable(source)||StoreBlocked(source)))throw new PlayerException("The server returned an unexpected playback address.");
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(token);
        async Task<HttpResponseMessage> SendRangeRequestAsync(Uri address,System.Net.Http.Headers.RangeHeaderValue? requestedRange)
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,address);request.Headers.Range=requestedRange;
            return await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,linked.Token).ConfigureAwait(false);
        }
        // The 55-second limit covers the whole redirect chain, because every send uses the linked
        // token.
        linked.CancelAfter(TimeSpan.FromSeconds(55));
        var address=source;var seen=new HashSet<Uri>();
        // Allows at most 9 requests and stops early when an address repeats, which ends in the
        // exception after the loop.
        for(int redirects=0;redirects<=8&&seen.Add(address);redirects++)
        {
            // Authorization is checked again on each hop, so a revocation during redirects stops
            // the chain.
            EnsureAuthorized();var response=await SendRangeRequestAsync(address,range).ConfigureAwait(false);
            try
            {
                // A 416 for a range starting at 0 is retried without a range; range becomes null,
                // so the result reports not seekable.
                if(!shortStart&&range?.Ranges.SingleOrDefault()?.From==0&&response.StatusCode==HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    range=null;response.Dispose();response=await SendRangeRequestAsync(address,range).ConfigureAwait(false);
                }
                if(response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
                {
                    var next=response.Headers.Location;
                    // Location is resolved against the current address, so relative redirects
                    // work.
                    if(next is null||!Uri.TryCreate(address,next,out var target)||!IsPubliclyRoutable(target))throw new PlayerException("The server redirected to an unsafe playback address.");
                    // A target off the server, or outside Server's base under the policy, is
                    // accepted only if its path and query do not reveal the credentials.
                    if(!IsServerAddress(target)||StoreContentPolicy.Enabled&&!Server.IsBaseOf(target))
                    {
                        if(StoreBlocked(target))throw new PlayerException("The server returned an unavailable redirect.");
                    }
                    address=target;
                    response.Dispose();
                    continue;
                }
                // Missing or gone media gets its own exception type, apart from other failures.
                if(response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)throw new MediaUnavailableException();
                response.EnsureSuccessStatusCode();
                // Rejects other success codes such as 204, and HTML pages served in place of
                // media.
                if(response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent)||response.Content.Headers.ContentType?.MediaType is "text/html" or "application/xhtml+xml")throw new PlayerException("The server did not return playable media.");
                // The caller owns and must dispose the response; Seekable is true when the range
                // header was still sent.
                return (address,response,range!=null);
            }
            catch{response.Dispose();throw;}
        }throw new PlayerException("The server returned playback redirection that could not be resolved safely.");
    }

    /// <summary>
    /// Compares scheme, IDN host and port only; the path is ignored.
    /// </summary>
    private bool IsServerAddress(Uri address)=>address.Scheme==Server.Scheme&&address.IdnHost==Server.IdnHost&&address.Port==Server.Port;
    private bool StoreBlocked(Uri address)=>StoreBlocked(address.PathAndQuery,false);

    /// <summary>
    /// Anything over 16,384 characters is blocked. Up to five rounds of percent-decoding run, and
    /// each round also tests with + read as a space. For example, "?username%3D&lt;user&gt;"
    /// matches after one decode.
    /// </summary>
    private bool StoreBlocked(string s,bool hostVisible)
    {
        if(s.Length>16_384)return true;
        for(int i=0;i<5;i++)
        {
            try{if(secrets.IsMatch(s)||secrets.IsMatch(s.Replace('+',' '))||hostVisible&&s.Contains(Server.IdnHost,StringComparison.OrdinalIgnoreCase))return true;}
            catch(RegexMatchTimeoutException){return true;}
            var next=Uri.UnescapeDataString(s);if(next==s)break;s=next;
        }return false;
    }

    /// <summary>
    /// Every value must pass; an empty array passes.
    /// </summary>
    public bool AllowsPublicLookup(params string[] values)=>values.All(Public);
    internal static bool IsPubliclyRoutable(Uri address)
    {
        if(!address.IsAbsoluteUri||address.AbsoluteUri.Length>8192||address.Scheme is not "http" and not "https"||address.UserInfo.Length!=0||address.Fragment.Length!=0||address.IsLoopback||address.Port==0)return false;
        var host=address.IdnHost.TrimEnd('.');
        // Host names need a dot and may not end in .localhost, .local or .invalid, so single-label
        // names fail.
        if(!IPAddress.TryParse(host,out var ip))return address.HostNameType==UriHostNameType.Dns&&host.Contains('.')&&!host.EndsWith(".localhost",StringComparison.OrdinalIgnoreCase)&&!host.EndsWith(".local",StringComparison.OrdinalIgnoreCase)&&!host.EndsWith(".invalid",StringComparison.OrdinalIgnoreCase);
        if(ip.IsIPv4MappedToIPv6)ip=ip.MapToIPv4();
        // After IPv4-mapped addresses are unmapped, IPv6 passes only within 2000::/3 (first three
        // bits 001).
        var b=ip.GetAddressBytes();if(b.Length==16)return(b[0]&0xe0)==0x20;
        byte first=b[0],second=b[1];
        // Rejects 0.x and 224 and above, 10/8, 127/8, 100.64/10, 169.254/16, 172.16/12, 192.0/16,
        // 192.168/16 and 198.18/15.
        if(first is <1 or >=224 or 10 or 127||first==100&&second is >=64 and <=127||first==169&&second==254||first==172&&second is >=16 and <32||first==192&&second is 0 or 168||first==198&&second is 18 or 19)return false;
        return true;
    }
    /// <summary>
    /// Artwork also fails if its path or query contains the credentials or the server host.
    /// </summary>
    public bool AllowsArtwork(Uri address)=>IsPubliclyRoutable(address)&&!StoreBlocked(address.PathAndQuery,true);
    internal void RecordTitleBlock(MediaKind kind,long id){storeTitles?.TryAdd((kind,id),0);}
    internal void RecordEpisodeBlock(long id){storeEpisodes?.TryAdd(id,0);}
    public bool StoreTitleBlocked(MediaKind kind,long id)=>storeTitles?.ContainsKey((kind,id))??false;
    internal bool IsEpisodeBlocked(long id)=>storeEpisodes?.ContainsKey(id)??false;
    /// <summary>
    /// With the policy off, everything is allowed. Otherwise the item is refused if it is adult,
    /// recorded as blocked, or restricted by title, category or lookup title; for an episode, its
    /// record and title are checked too.
    /// </summary>
    public bool StoreAllows(CatalogItem item,Episode episode=null)=>!StoreContentPolicy.Enabled||!item.Adult&&!StoreTitleBlocked(item.Kind,item.Id)&&!StoreContentPolicy.IsRestricted(item.Title,item.Category,item.Kind)&&!StoreContentPolicy.IsRestricted(item.LookupTitle,"<title/derived>",item.Kind)&&(episode==null||!IsEpisodeBlocked(episode.Id)&&!StoreContentPolicy.IsRestricted(episode.Title,"<title/derived>",null));
    private bool Public(string s)=>!StoreBlocked(s,true);
}
