/*
 * Span that shows how many files an artifact's zip holds, or a warning or error block when that
 * count can't be taken.
 */
using System.IO.Compression;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public sealed class FileCountDisplay : Span
    {
        public FileCountDisplay(BuildArtifacts_Extended artifact)
        {
            this.Artifact = new Privobex.BuildMaster.Artifacts.Artifact(artifact);
        }
        public FileCountDisplay(Artifact artifact)
        {
            this.Artifact = artifact;
        }

        public Artifact Artifact { get; }

        /// <summary>
        /// c is typed object because it holds either the boxed file count or an InfoBlock; a
        /// missing file yields a warning block, and any exception, including one from opening the
        /// zip, yields an error block carrying its message. Directory entries are excluded, so a
        /// zip with two folders and five files shows 5. The child is added before base
        /// initialization runs.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            object c;

            try
            {
                if (await this.Artifact.FileExistsAsync())
                {
                    using (var zip = await this.Artifact.OpenZipAsync())
                        c = zip.Entries.Where(t => !t.IsDirectory()).Count();
                }
                else
                {
                    c = new InfoBlock("Unknown")
                    {
                        BlockType = InfoBlockType.ValidationWarning,
                        Solid = false,
                        Title = "File no longer accessible or deleted"
                    };
                }
            }
            catch (System.Exception ex)
            {
                c = new InfoBlock("Unknown")
                {
                    BlockType = InfoBlockType.Error,
                    Solid = false,
                    Title = "Error: " + ex.Message
                };
            }

            this.Controls.Add(c);
            await base.InitializeAsync();
        }
    }
}
