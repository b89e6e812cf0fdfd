using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DraleRel.Tests
{
    /// <summary>
    /// The network queue's rules that every job rests on, through the running library's own
    /// NetworkManager: a request is given up past its BestBefore, and retried no more than its
    /// RetryCount.
    /// </summary>
    public class NetworkTests
    {
        const string Ns = "DraleRel";

        [Fact]
        public async Task RequestsEndAsErrorsPastTheirBestBeforeOrTheirRetries()
        {
            using (var host = AppHost.Start())
            {
                await LoadTests.StartAd(host);
                var env = InstanceManager.Environment[Ns];
                var results = new ConcurrentQueue<NetworkResult>();
                env.NetworkManager.RequestComplete += (s, e) => results.Enqueue(e);
                Func<string, Task<NetworkResult>> result = async id =>
                {
                    await AppHost.Eventually(async () => results.Any(r => r.Id == id));
                    return results.First(r => r.Id == id);
                };

                // Due in an hour but given up in a second, also when a request due later is
                // added after it.
                var soon = env.NetworkRequest;
                soon.Url = host.Server.BaseUrl + "tpat";
                soon.When = DateTime.Now.AddHours(1);
                soon.BestBefore = DateTime.Now.AddSeconds(1);
                await env.NetworkManager.AddRequestAsync(soon);
                var later = env.NetworkRequest;
                later.Url = host.Server.BaseUrl + "tpat";
                later.When = DateTime.Now.AddHours(1);
                await env.NetworkManager.AddRequestAsync(later);
                Assert.Equal(NetworkResultStatus.ERROR, (await result(soon.Id)).Result);

                // A request with no retries (as the early reward's) that meets a closed port is
                // reported once and done.
                var once = env.NetworkRequest;
                once.Url = string.Format("http://127.0.0.1:{0}/ri", AdServer.AdServer.FreePort());
                once.RetryPeriod = TimeSpan.FromMilliseconds(100);
                await env.NetworkManager.AddRequestAsync(once);
                Assert.Equal(NetworkResultStatus.ERROR, (await result(once.Id)).Result);
                Assert.Equal(NetworkRequestState.DONE, (await env.NetworkManager.GetRequestAsync(once.Id)).State);
            }
        }
    }
}
