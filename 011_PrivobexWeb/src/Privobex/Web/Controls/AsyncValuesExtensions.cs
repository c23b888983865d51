using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privobex.Web.Controls
{
    public static class AsyncValuesExtensions
    {
        /// <summary>Values that a lookup gives all at once, as the sequence that autocompletion and option lookups read.</summary>
        public static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(this Task<IEnumerable<T>> values)
        {
            foreach (var value in await values.ConfigureAwait(false))
                yield return value;
        }
    }
}
