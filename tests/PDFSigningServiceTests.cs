/*
 * Runs PDFSigningService.Sign end to end against a Mono certificate store. The static constructor
 * moves the current user's store to a fresh temporary directory and imports test.pfx. Each test
 * then adds or removes that certificate, builds PDFs in its own temporary directory, and signs
 * them with inputs and outputs given as semicolon-joined paths. AssertSigned checks the output
 * file, and the tests also check the string that Sign returns.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace PdfTofSign
{
    public class PDFSigningServiceTests
    {
        static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        static readonly string Pfx = Path.Combine(Data, "test.pfx");
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        static PDFSigningServiceTests()
        {
            // Mono keeps the current user's store under XDG_CONFIG_HOME, read when a store is first used.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // Imports test.pfx into My with password "test" before any store use, and waits so the
            // import has finished before a test runs.
            Process.Start(new ProcessStartInfo("certmgr", $"-importKey -c -p test My \"{Pfx}\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
        }

        /// <summary>
        /// Adds or removes the same certificate, so each test sets the store state it needs rather
        /// than relying on test order.
        /// </summary>
        static void Store(bool withCertificate)
        {
            X509Store store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            X509Certificate2 certificate = new X509Certificate2(Pfx, "test");
            if (withCertificate)
            {
                store.Add(certificate);
            }
            else
            {
                store.Remove(certificate);
            }
            store.Close();
        }

        /// <summary>
        /// Every generated document has two pages, so its last page is page 2, as AssertSigned
        /// expects.
        /// </summary>
        string Pdf(string name)
        {
            string path = Path.Combine(dir, name);
            Document document = new Document();
            PdfWriter.GetInstance(document, new FileStream(path, FileMode.Create));
            document.Open();
            document.Add(new Paragraph("1"));
            document.NewPage();
            document.Add(new Paragraph("2"));
            document.Close();
            return path;
        }

        static string Sign(string inputs, string outputs)
        {
            return PDFSigningService.Sign(inputs, outputs, Path.Combine(Data, "sig.png"), 36, 36, 250, 100);
        }

        [Fact]
        public void SignsEachInputWithVisibleSignatureOnLastPage()
        {
            Store(true);
            string a = Path.Combine(dir, "a-signed.pdf"), b = Path.Combine(dir, "b-signed.pdf");
            Assert.Equal("Sucesso", Sign(Pdf("a.pdf") + ";" + Pdf("b.pdf"), a + ";" + b));
            AssertSigned(a);
            AssertSigned(b);
        }

        [Fact]
        public void ReturnsCertWhenNoCertificateIsPicked()
        {
            Store(false);
            Assert.Equal("cert", Sign(Pdf("a.pdf"), Path.Combine(dir, "a-signed.pdf")));
        }

        [Fact]
        public void StopsAtMissingInputWithItsMessage()
        {
            Store(true);
            string missing = Path.Combine(dir, "missing.pdf");
            string[] outputs = { Path.Combine(dir, "a-signed.pdf"), Path.Combine(dir, "m-signed.pdf"), Path.Combine(dir, "b-signed.pdf") };
            // The middle input is missing. The first output is still signed, the third is never
            // written, and the returned message names the missing path.
            Assert.Contains(missing, Sign(Pdf("a.pdf") + ";" + missing + ";" + Pdf("b.pdf"), string.Join(";", outputs)));
            AssertSigned(outputs[0]);
            Assert.False(File.Exists(outputs[2]));
        }

        [Fact]
        public void ReturnsIndexMessageWhenOutputsRunOut()
        {
            Store(true);
            string a = Path.Combine(dir, "a-signed.pdf");
            // With two inputs but one output, the first file is signed, then the lookup of the
            // second output fails and its exception message is returned.
            Assert.Equal("Index was outside the bounds of the array.", Sign(Pdf("a.pdf") + ";" + Pdf("b.pdf"), a));
            AssertSigned(a);
        }

        [Fact]
        public void ClosesOutputWhenSigningFails()
        {
            Store(true);
            string a = Path.Combine(dir, "a-signed.pdf");
            Assert.NotEqual("Sucesso", PDFSigningService.Sign(Pdf("a.pdf"), a, Path.Combine(dir, "missing.png"), 36, 36, 250, 100));
            // Opening with FileShare.None throws if Sign left the output stream open after the
            // missing image made it fail.
            File.Open(a, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        }

        static void AssertSigned(string path)
        {
            AcroFields fields = new PdfReader(path).AcroFields;
            Assert.Equal(new[] { "Signature" }, fields.GetSignatureNames());
            // The values are the page followed by left, bottom, right and top: page 2 and the
            // rectangle passed in Sign.
            Assert.Equal(new float[] { 2, 36, 36, 250, 100 }, fields.GetFieldPositions("Signature"));
            PdfPkcs7 pkcs7 = fields.VerifySignature("Signature");
            Assert.True(pkcs7.Verify());
            Assert.Contains("CN=PdfTofSign Test", pkcs7.SigningCertificate.SubjectDN.ToString());
        }
    }
}
