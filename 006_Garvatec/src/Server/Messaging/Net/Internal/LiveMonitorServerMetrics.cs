using System;
using System.Linq;

using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Server.Messaging.Net.Internal
{
    /// <summary>
    /// This class hides the business of managing the core performance metrics for a live monitor server (this
    /// is one socket/port pair on the LMS).
    /// </summary>
    /// <remarks>It's important that this object only create the client metrics when it first connects with a client
    /// so that we can easily tell the difference between a client connection point that hasn't been used yet (no
    /// client connected) and one that's already had a connection established, but is empty at present.</remarks>
    internal class LiveMonitorServerMetrics
    {
        private readonly int m_AgentPort;
        private readonly int m_ClientPort;
        private readonly string m_InstanceName;

        /// <summary>
        /// Each field stays null until the matching method is first called. A null field therefore
        /// means that metric has not been sampled on this object yet.
        /// </summary>
        private CustomSampledMetric m_PendingSocketsMetric;
        private CustomSampledMetric m_ActiveAgentsMetric;
        private CustomSampledMetric m_ActiveClientsMetric;
        private CustomSampledMetric m_BuffersMetric;
        private CustomSampledMetric m_BufferSizeMetric;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="agentPort">the server socket identifier for the agent pipe</param>
        /// <param name="clientPort">the server socket identifier for the client pipe</param>
        public LiveMonitorServerMetrics(int agentPort, int clientPort)
        {
            m_AgentPort = agentPort;
            m_ClientPort = clientPort;

            // Each port pair gets its own instance name, e.g. agent port 4520 and client port 4521
            // give "Agent: 4520 Client: 4521". Every metric below is keyed and added under this
            // name.
            m_InstanceName = string.Format("Agent: {0} Client: {1}", agentPort, clientPort);
        }

        /// <summary>
        /// Logs the count of waiting sockets metric.  This measures the count of sockets that haven't yet started the
        /// messenger protocol.
        /// </summary>
        /// <param name="waitingSockets"></param>
        public void PendingSocketsCount(int waitingSockets)
        {
            // The null check sits inside the shared metrics lock, so concurrent first calls create
            // each field at most once per object. The lock is also held while the global
            // definition collection is searched or extended.
            lock (Log.Metrics.Lock)
            {
                if (m_PendingSocketsMetric == null)
                {
                    string key = MetricDefinition.GetKey("Garvatec", "Loupe.Network.Proxy", "Waiting Sockets", m_InstanceName);

                    IMetricDefinition definitionUntyped;
                    if (Log.Metrics.TryGetValue(key, out definitionUntyped) == false)
                    {
                        definitionUntyped = new CustomSampledMetricDefinition("Garvatec", "Loupe.Network.Proxy",
                                                                                "Waiting Sockets", MetricSampleType.Value,
                                                                                "Connections",
                                                                                "The number of sockets that haven't started the messenger protocol yet");
                    }

                    // Whatever definition is already registered under this key must be a
                    // CustomSampledMetricDefinition, or this cast throws InvalidCastException.
                    CustomSampledMetricDefinition metricDefinition = (CustomSampledMetricDefinition)definitionUntyped;
                    if (metricDefinition.Metrics.TryGetValue(m_InstanceName, out m_PendingSocketsMetric) == false)
                    {
                        // The new metric is added under this object's instance name. This keeps
                        // one port pair's samples apart from another's within the same definition.
                        m_PendingSocketsMetric = metricDefinition.Metrics.Add(m_InstanceName);
                    }
                }
            }

            // Once set, the field is never cleared, so the sample is written after the lock is
            // released. This keeps the metrics lock held only for lookup and creation.
            Log.Write(m_PendingSocketsMetric.CreateSample(waitingSockets));
        }

        /// <summary>
        /// Logs the count of Agents that are connected to the network metric.  These are always LoupeAgent connections,
        /// which always occur on a separate port from clients.
        /// </summary>
        /// <param name="connections"></param>
        public void ConnectedAgentsCount(int connections)
        {
            lock (Log.Metrics.Lock)
            {
                if (m_ActiveAgentsMetric == null)
                {
                    string key = MetricDefinition.GetKey("Garvatec", "Loupe.Network.Proxy", "Agents", m_InstanceName);

                    IMetricDefinition definitionUntyped;
                    if (Log.Metrics.TryGetValue(key, out definitionUntyped) == false)
                    {
                        definitionUntyped = new CustomSampledMetricDefinition("Garvatec", "Loupe.Network.Proxy",
                                                                                "Agents", MetricSampleType.Value,
                                                                                "Connections",
                                                                                "The number of agent connections currently registered");
                    }

                    CustomSampledMetricDefinition metricDefinition = (CustomSampledMetricDefinition)definitionUntyped;
                    if (metricDefinition.Metrics.TryGetValue(m_InstanceName, out m_ActiveAgentsMetric) == false)
                    {
                        m_ActiveAgentsMetric = metricDefinition.Metrics.Add(m_InstanceName);
                    }
                }
            }

            Log.Write(m_ActiveAgentsMetric.CreateSample(connections));
        }

        /// <summary>
        /// Logs the count of Desktop clients that are connected to the network metric.  These are always Client
        /// connections, which always occur on a separate port from agents.
        /// </summary>
        /// <param name="connections"></param>
        public void ConnectedClientsCount(int connections)
        {
            lock (Log.Metrics.Lock)
            {
                if (m_ActiveClientsMetric == null)
                {
                    string key = MetricDefinition.GetKey("Garvatec", "Loupe.Network.Proxy", "Clients", m_InstanceName);

                    IMetricDefinition definitionUntyped;
                    if (Log.Metrics.TryGetValue(key, out definitionUntyped) == false)
                    {
                        definitionUntyped = new CustomSampledMetricDefinition("Garvatec", "Loupe.Network.Proxy",
                                                                                "Clients", MetricSampleType.Value,
                                                                                "Connections",
                                                                                "The number of Loupe Desktop or other client connections currently registered");
                    }

                    CustomSampledMetricDefinition metricDefinition = (CustomSampledMetricDefinition)definitionUntyped;
                    if (metricDefinition.Metrics.TryGetValue(m_InstanceName, out m_ActiveClientsMetric) == false)
                    {
                        m_ActiveClientsMetric = metricDefinition.Metrics.Add(m_InstanceName);
                    }
                }
            }

            Log.Write(m_ActiveClientsMetric.CreateSample(connections));
        }

        /// <summary>
        /// Logs the size of the buffer manager as measured by the number of buffers and the total working set.
        /// </summary>
        /// <param name="buffers"></param>
        /// <param name="totalSizeOfBuffers"></param>
        public void BufferManagerSize(long buffers, long totalSizeOfBuffers)
        {
            // Both buffer metrics are resolved under one acquisition of the lock.
            lock (Log.Metrics.Lock)
            {
                if (m_BuffersMetric == null)
                {
                    string key = MetricDefinition.GetKey("Garvatec", "Loupe.Network.Proxy", "Buffers", m_InstanceName);

                    IMetricDefinition definitionUntyped;
                    if (Log.Metrics.TryGetValue(key, out definitionUntyped) == false)
                    {
                        definitionUntyped = new CustomSampledMetricDefinition("Garvatec", "Loupe.Network.Proxy",
                                                                                "Buffers", MetricSampleType.Value,
                                                                                "Buffers",
                                                                                "The number of buffers defined in the buffer manager pool");
                    }

                    CustomSampledMetricDefinition metricDefinition = (CustomSampledMetricDefinition)definitionUntyped;
                    if (metricDefinition.Metrics.TryGetValue(m_InstanceName, out m_BuffersMetric) == false)
                    {
                        m_BuffersMetric = metricDefinition.Metrics.Add(m_InstanceName);
                    }
                }

                // This field is checked on its own, so it is created even when the buffer count
                // metric already exists.
                if (m_BufferSizeMetric == null)
                {
                    string key = MetricDefinition.GetKey("Garvatec", "Loupe.Network.Proxy", "Buffer Size", m_InstanceName);

                    IMetricDefinition definitionUntyped;
                    if (Log.Metrics.TryGetValue(key, out definitionUntyped) == false)
                    {
                        definitionUntyped = new CustomSampledMetricDefinition("Garvatec", "Loupe.Network.Proxy",
                                                                                "Buffer Size", MetricSampleType.Value,
                                                                                "Bytes",
                                                                                "The number of bytes defined in the buffer manager pool");
                    }

                    CustomSampledMetricDefinition metricDefinition = (CustomSampledMetricDefinition)definitionUntyped;
                    if (metricDefinition.Metrics.TryGetValue(m_InstanceName, out m_BufferSizeMetric) == false)
                    {
                        m_BufferSizeMetric = metricDefinition.Metrics.Add(m_InstanceName);
                    }
                }
            }

            // Two separate samples are written, count first and then bytes. Nothing ties them
            // together as one reading.
            Log.Write(m_BuffersMetric.CreateSample(buffers));
            Log.Write(m_BufferSizeMetric.CreateSample(totalSizeOfBuffers));
        }
    }
}
