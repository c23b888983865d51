using System;
using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    public static class SimpleControlExtensions
    {
        /// <summary>
        /// The controls with a new separator from <paramref name="separator"/> between each two of them.
        /// </summary>
        public static IEnumerable<ISimpleControl> Interleave<T>(this IEnumerable<T> controls, Func<ISimpleControl> separator)
            where T : ISimpleControl
        {
            bool first = true;
            foreach (var control in controls)
            {
                if (!first)
                    yield return separator();
                first = false;
                yield return control;
            }
        }

        /// <summary>
        /// Adds content to a list of controls as <see cref="SimpleControlCollection.Add"/> does: controls as they are, strings as
        /// encoded text, sequences item by item; nulls are skipped.
        /// </summary>
        public static void Add(this ICollection<ISimpleControl> controls, params object[] content)
        {
            var converted = new SimpleControlCollection();
            converted.AddRange(content);
            foreach (var control in converted)
                controls.Add(control);
        }
    }
}
