/*
 * Signs one or more PDF files with a certificate the user picks from the current user's store, and
 * puts a visible signature box on the last page of each file. The certificate is chosen once and
 * then reused for every input/output pair, which are matched by position in two
 * semicolon-separated lists. The method returns a status string instead of throwing: "cert" when
 * nothing is chosen, an exception message at the first failure, or "Sucesso" after the last file.
 */
using iTextSharp.text.pdf.security;
using iTextSharp.text.pdf;
using iTextSharp.text;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PdfTofSign
{
    [Guid("A881694A-E9E1-4901-8102-08B313DDD475")]
    [ComVisible(true)]
    public class PDFSigningService
    {
        public static String Sign(string inputPath, string outPath,string imagePath, int leftAss, int botAss, int rightAss,int topAss)
        {
            string retorno = "";
            X509Certificate2 certificate;
            try
            {
                using X509Store store = new X509Store(StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection selection = X509Certificate2UI.SelectFromCollection(store.Certificates, "Selecione o certificado que será usado", "Clique em \"Mais opções\" para obter a lista completa de certificados", X509SelectionFlag.SingleSelection);
                // An empty selection means no certificate was chosen in the dialog.
                if (selection.Count > 0)
                {
                    certificate = selection[0];
                }
                else return "cert";
            }
            catch (Exception error) { return error.Message; }
            string[] inputPathArray = inputPath.Split(';');
            string[] outPathArray = outPath.Split(';');
            string inputFile = "";
            string outputFile = "";
            for (int i = 0; i < inputPathArray.Length; i++)
            {
                try
                {
                    inputFile = inputPathArray[i];
                    // If the output list is shorter than the input list, this throws and the
                    // message is returned, but files signed before it stay written.
                    outputFile = outPathArray[i];
                    X509CertificateParser parser = new X509CertificateParser();
                    // The chain holds only the signer certificate, converted from its DER bytes
                    // into the BouncyCastle type that MakeSignature expects.
                    Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { parser.ReadCertificate(certificate.RawData) };
                    var signature = new X509Certificate2Signature(certificate, "SHA-256");

                    using PdfReader pdfReader = new PdfReader(inputFile);
                    using FileStream stream = new FileStream(outputFile, FileMode.Create);

                    // '\0' keeps the input's PDF version.
                    PdfStamper pdfStamper = PdfStamper.CreateSignature(pdfReader, stream, '\0');
                    PdfSignatureAppearance signatureAppearance = pdfStamper.SignatureAppearance;
                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        signatureAppearance.SignatureGraphic = Image.GetInstance(imagePath);
                    }
                    // Coordinates are PDF user-space units: lower-left x, lower-left y,
                    // upper-right x, upper-right y.
                    signatureAppearance.SetVisibleSignature(new Rectangle(leftAss, botAss, rightAss, topAss), pdfReader.NumberOfPages, "Signature");
                    signatureAppearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    signatureAppearance.Layer2Text = "Assinado digitalmente por " + certificate.GetNameInfo(X509NameType.DnsName, false) + "\r\n" + DateTime.Now.ToString();
                    signatureAppearance.Layer2Font = new iTextSharp.text.Font(iTextSharp.text.Font.TIMES_ROMAN, 8);

                    // No CRL, OCSP or timestamp is embedded, and a size estimate of 0 lets iText
                    // choose the reserved space.
                    MakeSignature.SignDetached(signatureAppearance, signature, chain, null, null, null, 0, CryptoStandard.Cms);
                    retorno = "Sucesso";

                }
                catch (Exception ex) { return ex.Message; }
            }
            return retorno;
        }
    }
}
