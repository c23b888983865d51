// Stands in for Garvatec.Packager.exe and Garvatec.Packager.NET40.exe, the session packager, which is not
// in this repository. The agent configuration wizard (006 ConfigurationRequest) copies it beside the
// application it configures; run, it only says what it is and exits.
using System;

namespace Garvatec.Packager
{
  internal static class Program
  {
    private static int Main()
    {
      Console.WriteLine("Stand-in for the Garvatec session packager: it packages no sessions.");
      return 0;
    }
  }
}
