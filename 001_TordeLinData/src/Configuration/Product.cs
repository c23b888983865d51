using System;

namespace TordeLin.Configuration
{
    public sealed class Product
    {
        public Product(string code) => this.Code = code ?? throw new ArgumentNullException(nameof(code));

        /// <summary>
        /// The code the key server uses for this product (productCode of its key elements).
        /// </summary>
        public string Code { get; }
    }
}
