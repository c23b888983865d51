// Stands in for Garvatec.Agent.Web.dll, the agent's web-application integration (its health-monitoring
// provider and request-tracking module), which is not in this repository. The agent configuration wizard
// (006 ConfigurationRequest) only needs the file to copy beside the application it configures; it holds no types.
using System.Reflection;

[assembly: AssemblyDescription("Stand-in for the Garvatec agent's web-application integration")]
