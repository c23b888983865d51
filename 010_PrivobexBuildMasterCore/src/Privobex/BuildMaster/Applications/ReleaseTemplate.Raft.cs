using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Applications
{
    partial class ReleaseTemplate
    {
        public static ReleaseTemplateLoadResults LoadFromRaft(RaftItemId templateId) => LoadFromRaftItem(RaftItems.GetItem(templateId));
        public static ReleaseTemplateLoadResults LoadFromRaft(ApplicationId applicationId, string templateName) =>
            LoadFromRaft(RaftItemId.Parse(RaftItemType.ReleaseTemplate, applicationId, templateName));
    }
}
