using System;
using System.Collections.Generic;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// All the add ins (of a given type)
    /// </summary>
    /// <typeparam name="TExtension">The external client interface object that this extension loads.</typeparam>
    internal class LoadedExtensionCollection<TExtension, TInterface> : List<TExtension>
        where TExtension : LoadedExtension<TInterface>
        where TInterface : class, IDisposable
    {
        /// <summary>
        /// Remove all extensions with the same id (or that we can't otherwise use to find the real extension -
        /// that leaves us with a generic type even though our extensions have the same interface.
        /// </summary>
        /// <param name="registeredType"></param>
        public void Remove(RegisteredExtensionType<TExtension> registeredType)
        {
            // Matches are collected first and removed afterwards, because removing from a List
            // while enumerating it throws InvalidOperationException.
            List<TExtension> toRemove = new List<TExtension>();

            foreach (TExtension extension in this)
            {
                // Name and GlobalAddIn must both match, so a global and a non-global registration
                // with the same name are distinct.
                if (extension.Registration.Name == registeredType.Name && extension.Registration.GlobalAddIn == registeredType.GlobalAddIn)
                {
                    // It's the one we're looking for
                    toRemove.Add(extension);
                }
            }

            foreach (TExtension extension in toRemove)
            {
                // Invalid extensions are removed without being disposed.
                if (extension.IsValid)
                {
                    try
                    {
                        extension.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // A failed Dispose is logged and the extension is still removed below.
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", @"Unable to release resources from add in extension", "Some memory or other resources may still be tied up by this extension until the application exits.\r\nType: {0}\r\nException: {1}", registeredType.Name, ex.Message);
                    }
                }

                // Resolves to List<T>.Remove(T) and removes the first equal entry.
                Remove(extension);
            }
        }
    }
}
