/*
 * Lists, writes and deletes named temporary files, stored as byte content in the database. Each
 * method hands its arguments, in order, to the routine with the same name.
 */
using System.Collections.Generic;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// The default null name lists every file. These static wrappers run each call through
    /// Context.Default on its own pooled connection, so a write followed by a delete here are two
    /// separate calls with no shared transaction.
    /// </summary>
    public static List<Tables.TemporaryFiles> TemporaryFiles_GetFiles(string fileName = null) => Context.Default.TemporaryFiles_GetFiles(fileName);
    public static void TemporaryFiles_WriteFile(string fileName, byte[] contentBytes) => Context.Default.TemporaryFiles_WriteFile(fileName, contentBytes);
    public static void TemporaryFiles_DeleteFile(string fileName) => Context.Default.TemporaryFiles_DeleteFile(fileName);

    partial class Context
    {
        /// <summary>All files, or the one of the name given.</summary>
        public List<Tables.TemporaryFiles> TemporaryFiles_GetFiles(string fileName = null) => this.Rows<Tables.TemporaryFiles>("TemporaryFiles_GetFiles", fileName);
        /// <summary>Creates the file or replaces its content.</summary>
        public void TemporaryFiles_WriteFile(string fileName, byte[] contentBytes) => this.Call("TemporaryFiles_WriteFile", fileName, contentBytes);
        public void TemporaryFiles_DeleteFile(string fileName) => this.Call("TemporaryFiles_DeleteFile", fileName);
    }
}
