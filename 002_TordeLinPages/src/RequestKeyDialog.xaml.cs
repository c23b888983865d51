/*
 * Sends the entered email and name, with the install edition and product code, as a form POST to
 * the configured integration endpoint, then reads an XML reply of key elements to set the license
 * key of the product being installed. Input and buttons stay locked while the request runs. On
 * success the dialog closes with DialogResult true; on any failure a message is shown and the
 * dialog stays open for another try.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using TordeLin.Configuration;
using TordeLin.Data;
using Privobex;

namespace TordeLin.Pages
{
    public partial class RequestKeyDialog : Window
    {
        public RequestKeyDialog()
        {
            InitializeComponent();
        }

        private async void OK_Click(object sender, RoutedEventArgs e)
        {
            // Locking the panels before the first await stops a second click from starting a
            // parallel request.
            this.inputPanel.IsEnabled = false;
            this.buttonPanel.IsEnabled = false;
            this.progressPanel.Visibility = Visibility.Visible;

            try
            {
                // TrimEnd keeps a base address ending in "/" from producing a doubled slash before
                // request-keys.
                var url = TordeLinConfig.Instance.IntegrationUrl.TrimEnd('/') + "/request-keys";

                var request = WebRequest.CreateHttp(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                using (var writeStream = await request.GetRequestStreamAsync())
                using (var writer = new StreamWriter(writeStream, PrivobexLib.UTF8Encoding))
                {
                    // User text is escaped so an & or = typed into it cannot split or add form
                    // fields; each pair but the last ends with &.
                    writer.Write("email=" + Uri.EscapeDataString(this.txtEmail.Text.Trim()) + "&");
                    writer.Write("fullName=" + Uri.EscapeDataString(this.txtName.Text.Trim()) + "&");
                    writer.Write("edition=" + InstallSettings.Instance.RegistrationMode.ToString().ToLowerInvariant() + "&");
                    writer.Write("productCodesCsv=" + InstallSettings.Instance.ProductToInstall.Product.Code);
                }

                using (var response = await request.GetResponseAsync())
                using (var inputStream = response.GetResponseStream())
                using (var reader = new StreamReader(inputStream, PrivobexLib.UTF8Encoding))
                {
                    var result = XDocument.Load(reader);

                    // ToDictionary throws on a key element lacking productCode or on two codes
                    // differing only by case, which ends in the catch below.
                    var keydict = result.Descendants("key").ToDictionary(k => (string)k.Attribute("productCode"), k => (string)k, StringComparer.OrdinalIgnoreCase);

                    foreach (var product in new[] { InstallSettings.Instance.ProductToInstall })
                    {
                        // If the reply has no key for this product, LicenseKey keeps its old value
                        // and the dialog still reports success.
                        if (keydict.TryGetValue(product.Product.Code, out var key))
                        {
                            product.LicenseKey = key;
                        }
                    }
                }

                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to register: " + ex.Message + Environment.NewLine + "Try again or generate a key from https://my.licensing.example.");
            }
            finally
            {
                this.progressPanel.Visibility = Visibility.Hidden;
                this.buttonPanel.IsEnabled = true;
                this.inputPanel.IsEnabled = true;
            }
        }
    }
}
