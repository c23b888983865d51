using System;

namespace TordeLin.Configuration
{
    /// <summary>
    /// A product the installer puts on the machine, and the license key it is registered with.
    /// </summary>
    public sealed class ProductInstallation
    {
        public ProductInstallation(Product product) => this.Product = product ?? throw new ArgumentNullException(nameof(product));

        public Product Product { get; }
        public string LicenseKey { get; set; }
    }
}
