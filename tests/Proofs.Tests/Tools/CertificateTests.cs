/*
 * Tests the certificate helpers and XML signing: a test CA issues a signer certificate, and the
 * chain is saved as a PFX file and loaded back. The CA is also read back from base64, DER and PEM.
 * A license document is then signed with the loaded chain and checked against the trusted CA.
 * Tampered, unsigned and forged documents must all fail verification. The temporary directory is
 * deleted in the finally block whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Minenex.Tools;
using Minenex.Tools.Extensions;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class CertificateTests
	{
		/// <summary>
		/// Builds a self-signed CA: the basic constraints mark it as a CA with no path length
		/// limit, and the subject key identifier lets issued certificates name it. Its validity
		/// starts a day back, so it is already valid when the test uses it.
		/// </summary>
		private static X509Certificate2 MakeCa(String sName, RSA pKey)
		{
			CertificateRequest pRequest = new CertificateRequest(sName, pKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			pRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			pRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(pRequest.PublicKey, false));
			return pRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
		}

		[Fact]
		public void SignXml_VerifiesAgainstItsIssuer_FromAPfxChain()
		{
			using RSA pCaKey = RSA.Create(2048), pLeafKey = RSA.Create(2048), pOtherKey = RSA.Create(2048);
			using X509Certificate2 pCa = MakeCa("CN=Proofs Test CA", pCaKey);
			using X509Certificate2 pOther = MakeCa("CN=Proofs Other CA", pOtherKey);
			CertificateRequest pRequest = new CertificateRequest("CN=Proofs Signer", pLeafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			// The authority key identifier copied from the CA is how the leaf names its issuer;
			// issuing with pCa's key is what makes IsSignedBy hold.
			pRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(pCa, true, false));
			using X509Certificate2 pLeafPublic = pRequest.Create(pCa, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10), new Byte[] { 1, 2, 3, 4 });
			using X509Certificate2 pLeaf = pLeafPublic.CopyWithPrivateKey(pLeafKey);

			Assert.True(CertificateTools.IsSignedBy(pLeaf, pCa));
			// The same leaf checked against a different CA key must fail, so the check depends on
			// the issuer, not on any CA.
			Assert.False(CertificateTools.IsSignedBy(pLeaf, pOther));

			// The program loads its signing chain from a PFX file and trusted certificates from base64, DER or PEM
			String sDir = Directory.CreateTempSubdirectory("tools-cert").FullName;
			try
			{
				String sPfx = Path.Combine(sDir, "chain.pfx"), sDer = Path.Combine(sDir, "ca.cer");
				// The PFX holds the leaf with its private key plus a public-only copy of the CA
				// loaded from its raw bytes, so the loaded chain has two entries.
				File.WriteAllBytes(sPfx, new X509Certificate2Collection { pLeaf, X509CertificateLoader.LoadCertificate(pCa.RawData) }.Export(X509ContentType.Pfx, "pfx pass"));
				File.WriteAllBytes(sDer, pCa.RawData);
				X509Certificate2Collection pChain = CertificateTools.GetCertificateChain(sPfx, "pfx pass");
				Assert.Equal(2, pChain.Count);
				X509Certificate2 pTrusted = CertificateTools.GetCertificateFromString(Convert.ToBase64String(pCa.RawData));
				Assert.Equal(pCa.Thumbprint, pTrusted.Thumbprint);
				Assert.Equal(pCa.Thumbprint, CertificateTools.GetCertificateFromFile(sDer).Thumbprint);
				String sPem = pCa.ExportToPEM();
				Assert.StartsWith("-----BEGIN CERTIFICATE-----", sPem);
				Assert.Equal(pCa.Thumbprint, X509Certificate2.CreateFromPem(sPem).Thumbprint);

				XmlDocument pXml = new XmlDocument();
				pXml.LoadXml("<license><owner>Proofs</owner><seats>5</seats></license>");
				pXml.SignXML(pChain);
				String sSigned = pXml.OuterXml;

				Assert.True(CertificateTools.VerifySignedXML(sSigned, pTrusted));
				Assert.False(CertificateTools.VerifySignedXML(sSigned, pOther));
				// Changing one element's text after signing must break the signature.
				Assert.False(CertificateTools.VerifySignedXML(sSigned.Replace("<seats>5</seats>", "<seats>500</seats>"), pTrusted));
				Assert.False(CertificateTools.VerifySignedXML("<license><seats>5</seats></license>", pTrusted));
				// pTrusted came from raw certificate bytes and has no private key, so signing with
				// it alone throws.
				Assert.Throws<ArgumentException>(() => pXml.SignXML(new X509Certificate2Collection(pTrusted)));

				// A self-issued certificate that copies the CA's key identifier, signed by another key, is not issued by the CA
				CertificateRequest pForge = new CertificateRequest("CN=Proofs Forged", pOtherKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				// The forged certificate names the CA in its authority key identifier but is
				// signed by another key, so a check on key identifiers alone would accept it.
				pForge.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(pCa, true, false));
				using X509Certificate2 pForged = pForge.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10));
				Assert.False(CertificateTools.IsSignedBy(pForged, pCa));
				XmlDocument pForgedXml = new XmlDocument();
				pForgedXml.LoadXml("<license><owner>Proofs</owner><seats>500</seats></license>");
				pForgedXml.SignXML(new X509Certificate2Collection(pForged));
				// Even with the CA passed as an extra trusted certificate, a document signed by
				// the forged certificate must not verify.
				Assert.False(CertificateTools.VerifySignedXML(pForgedXml.OuterXml, pTrusted, pCa));
			}
			finally
			{
				Directory.Delete(sDir, true);
			}
		}
	}
}
