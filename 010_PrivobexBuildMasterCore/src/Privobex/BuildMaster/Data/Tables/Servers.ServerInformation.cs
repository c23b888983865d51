using Privobex.Serialization;

namespace Privobex.BuildMaster.Data.Tables
{
    partial class Servers
    {
        /// <summary>ServerInformation_Xml read; empty while the server has not been scanned (or it does not read).</summary>
        public ServerInformation ServerInformation =>
            Persistence.TryDeserializeFromPersistedObjectXml<ServerInformation>(this.ServerInformation_Xml, out var info) ? info : new ServerInformation();
    }
}
