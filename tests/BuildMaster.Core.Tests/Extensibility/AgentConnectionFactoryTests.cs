/*
 * Registers a connection maker for SshAgent that counts its calls and returns a connection built
 * from the agent's host name. It then checks that the agent's service lookups and its connection
 * requests all go through that one connection. A string service is answered with the host. Any
 * other service type gets null, which TryGetService passes on and GetService turns into
 * NotSupportedException. An agent type that has no maker fails in CreateAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Xunit;

namespace BuildMaster.Core.Tests.Extensibility;

/// <summary>Agents connect through the maker registered for their type, and hand out what the connection offers.</summary>
public sealed class AgentConnectionFactoryTests
{
    [Fact]
    public async Task AgentServicesComeFromTheRegisteredConnection()
    {
        // Counts calls to the maker, so the check at the end can show that the service lookups and
        // both connection requests share one connection.
        var made = 0;
        AgentConnectionFactory.Register<SshAgent>((agent, connect, ct) =>
        {
            made++;
            // Every request made in this test passes true as the maker's second argument.
            Assert.True(connect);
            return ValueTask.FromResult<AgentConnection>(new FakeConnection(agent.AgentHostName));
        });

        using (var agent = new SshAgent { AgentHostName = "host1" })
        {
            Assert.Equal("host1", agent.GetService<string>());
            Assert.Null(agent.TryGetService<IDisposable>());
            Assert.Throws<NotSupportedException>(() => agent.GetService<IDisposable>());
            var conn = await agent.GetConnectionAsync();
            // The second request returns the connection from the first one rather than calling the
            // maker again.
            Assert.Same(conn, await agent.GetConnectionAsync());
            Assert.Equal(1, made);
        }

        // An agent type with no registered maker cannot connect.
        await Assert.ThrowsAsync<NotSupportedException>(async () => await AgentConnectionFactory.CreateAsync(new LocalAgent()));
    }

    private sealed class FakeConnection(string host) : AgentConnection
    {
        public override string Endpoint => host;
        /// <summary>
        /// Answers only typeof(string), with the host name. Every other type gets null, and that
        /// null is what the TryGetService and GetService checks above see.
        /// </summary>
        protected override ValueTask<object> TryGetServiceInternalAsync(Type serviceType) => ValueTask.FromResult<object>(serviceType == typeof(string) ? host : null);
        protected override Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override ValueTask<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken) => ValueTask.FromResult(true);
    }
}
