/*
 * Writes a certificate as PEM text: its DER export, base64-encoded with line breaks, placed
 * between BEGIN and END CERTIFICATE lines.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Minenex.Tools.Extensions
{
	public static class X509CertificateExtensions
	{
		public static string ExportToPEM(this X509Certificate pCertificate)
		{
			StringBuilder pBuilder = new StringBuilder();

			pBuilder.AppendLine("-----BEGIN CERTIFICATE-----");
			pBuilder.AppendLine(Convert.ToBase64String(pCertificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
			pBuilder.AppendLine("-----END CERTIFICATE-----");

			return pBuilder.ToString();
		}
	}
}
