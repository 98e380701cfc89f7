/*
 * Signs and verifies enveloped XML signatures backed by X.509 certificate chains, parses
 * colon-separated config files into dictionaries, and offers debugger and recursion-guard helpers.
 * SignXML embeds every certificate of the key chain in KeyInfo and appends one Signature under the
 * root element. VerifySignedXML accepts only that shape. It finds the embedded certificate whose
 * key made the signature and builds a chain from it. It accepts when the trusted certificate
 * appears in that chain, or in a second chain reached through a linked certificate that IsSignedBy
 * confirms. The counter-based recursion guard shares a static per-identifier depth table, so its
 * enter and leave calls must be paired.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Formats.Asn1;
using System.Xml;
using System.Net.Mime;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Reflection;


namespace Minenex.Tools
{
	public static class CertificateTools
	{
		/// <summary>
		/// Null or empty input gives false, and any exception from parsing or verification is
		/// logged and turned into false. That includes the ArgumentNullException the XmlDocument
		/// overload throws for a null trusted certificate.
		/// </summary>
		public static bool VerifySignedXML(string sXML, X509Certificate2 pTrustedCertificate, params X509Certificate2[] linkedCerts)
		{
			if (string.IsNullOrEmpty(sXML))
				return false;

			try
			{
				XmlDocument pXml = new XmlDocument();
				pXml.LoadXml(sXML);
				return VerifySignedXML(pXml, pTrustedCertificate, linkedCerts);
			}
			catch (Exception e)
			{
				DebugLog.Error(FMT, "Exception while verifying signed certificate: {0}", e.ToString());
				return false;
			}
		}

		public static bool VerifySignedXML(XmlDocument xml, X509Certificate2 trustedCert, params X509Certificate2[] linkedCerts)
		{
			if (xml == null)
				throw new ArgumentNullException("xml");
		
			if (trustedCert == null)
				throw new ArgumentNullException("trustedCert");
		
			SignedXml signedXml = new SignedXml(xml);
			XmlNodeList nodeList = xml.GetElementsByTagName("Signature");

			// Exactly one Signature element may exist anywhere in the document; zero, or a second
			// nested one, rejects rather than picking one.
			if (nodeList.Count != 1)
				return false;
			
			XmlElement signatureElement = (XmlElement)nodeList[0];
			// The signature must be a direct child of the root, which is where SignXML places it.
			if (signatureElement.ParentNode != xml.DocumentElement)
				return false;

			signedXml.LoadXml(signatureElement);

			if (signedXml.SignedInfo.References.Count != 1)
				return false;

			Reference signedReference = (Reference)signedXml.SignedInfo.References[0];
			// A single reference with an empty URI means the signature covers the whole containing
			// document, not a selected fragment.
			if (signedReference.Uri != "")
				return false;

			AsymmetricAlgorithm publicSignKey;
			// This validates the signature with a key taken from KeyInfo, which alone proves
			// nothing about identity; the following steps tie that key to a certificate.
			if (!signedXml.CheckSignatureReturningKey(out publicSignKey))
				return false;

			var embeddedCertificates = signedXml.KeyInfo
				.OfType<KeyInfoX509Data>()
				.SelectMany(i => i.Certificates.Cast<X509Certificate2>());
		
			if (embeddedCertificates == null)
				return false;
		
			// Certificates are matched by comparing the DER SubjectPublicKeyInfo bytes of each
			// embedded certificate with the verifying key.
			var signatureCertificate = embeddedCertificates.FirstOrDefault(c => c.PublicKey.ExportSubjectPublicKeyInfo().SequenceEqual(publicSignKey.ExportSubjectPublicKeyInfo()));
		
			if (signatureCertificate == null)
				return false;
		
			X509Chain chain = new X509Chain();
			// An unknown root is allowed because trust is decided below by thumbprint. Revocation
			// is checked offline only, and unknown revocation status is ignored.
			chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority | X509VerificationFlags.IgnoreEndRevocationUnknown | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
			// Embedded certificates serve as intermediates so the chain can reach beyond the
			// signing certificate.
			chain.ChainPolicy.ExtraStore.AddRange(embeddedCertificates.ToArray());
			chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;

			if (!chain.Build(signatureCertificate))
				return false;

			if (chain.ChainElements.Cast<X509ChainElement>().Any(e => e.Certificate.Thumbprint == trustedCert.Thumbprint))
			{
				return true;
			}
		
			// Fallback: the top element of the first chain is tested against each linked
			// certificate. The first one that signed it gets its own chain built with the trusted
			// certificate available; if that build fails, false is returned without trying the
			// remaining linked certificates.
			foreach (var possibleParent in linkedCerts)
			{
				X509Certificate2 onlyChild = chain.ChainElements.Cast<X509ChainElement>().Last().Certificate;
				if (IsSignedBy(onlyChild, possibleParent))
				{
					chain = new X509Chain();
					chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority | X509VerificationFlags.IgnoreEndRevocationUnknown | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
					chain.ChainPolicy.ExtraStore.Add(possibleParent);
					chain.ChainPolicy.ExtraStore.Add(trustedCert);
					chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
				
					if (!chain.Build(possibleParent))
						return false;
				
					if (chain.ChainElements.Cast<X509ChainElement>().Any(e => e.Certificate.Thumbprint == trustedCert.Thumbprint))
					{
						return true;
					}
				}
			}
		
			return false;
		}

		/// <summary>
		/// Compares the last 20 bytes of the signer's subject key identifier extension with the
		/// last 20 bytes of the signee's authority key identifier extension, so it assumes 20-byte
		/// identifiers at the end of each encoding. First() throws InvalidOperationException when
		/// either certificate lacks its extension.
		/// </summary>
		public static bool IsSignedBy(X509Certificate2 signee, X509Certificate2 signer)
		{
			X509Extension signerExtension = signer.Extensions.Cast<X509Extension>().Where(e => e.Oid.Value == "2.5.29.14").First();
			X509Extension signeeExtension = signee.Extensions.Cast<X509Extension>().Where(e => e.Oid.Value == "2.5.29.35").First();

			IEnumerable<byte> signerSubjectKeyId = signerExtension.RawData.Skip(signerExtension.RawData.Count() - 20);
			IEnumerable<byte> signeeAuthorityKeyId = signeeExtension.RawData.Skip(signeeExtension.RawData.Count() - 20);

			// Matching identifiers only name the issuer; the signer's public key must also verify
			// the signature over the signee's to-be-signed part.
			AsnReader signeeReader = new AsnReader(signee.RawData, AsnEncodingRules.DER).ReadSequence();
			// An X.509 certificate is a sequence of the to-be-signed part, the signature algorithm
			// and the signature bit string. The encoded first element is kept as the signed bytes,
			// the algorithm sequence is skipped and the signature is read.
			byte[] signedData = signeeReader.ReadEncodedValue().ToArray();
			signeeReader.ReadSequence();
			byte[] signature = signeeReader.ReadBitString(out _);
			// Each listed algorithm identifier maps to the hash it uses. Any other identifier
			// yields null, which makes the result false.
			HashAlgorithmName? signatureHash = signee.SignatureAlgorithm.Value switch
			{
				"1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
				"1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
				"1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
				"1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
				_ => null
			};

			// An RSA key is tried first with PKCS#1 v1.5 padding. Otherwise an ECDSA key verifies
			// a DER-encoded signature, and a signer with neither key gives false.
			using (RSA signerRsa = signer.GetRSAPublicKey())
			using (ECDsa signerEcdsa = signer.GetECDsaPublicKey())
				return signerSubjectKeyId.SequenceEqual(signeeAuthorityKeyId) && signatureHash.HasValue
					&& (signerRsa != null ? signerRsa.VerifyData(signedData, signature, signatureHash.Value, RSASignaturePadding.Pkcs1)
						: signerEcdsa != null && signerEcdsa.VerifyData(signedData, signature, signatureHash.Value, DSASignatureFormat.Rfc3279DerSequence));
		}

		/// <summary>
		/// Exactly one certificate in the chain must hold a private key. None throws
		/// ArgumentException, and more than one makes SingleOrDefault throw
		/// InvalidOperationException.
		/// </summary>
		public static void SignXML(this XmlDocument xml, X509Certificate2Collection keyChain)
		{
			if (xml == null)
				throw new ArgumentNullException("xml");
		
			if (keyChain == null)
				throw new ArgumentNullException("keyChain");
		
			X509Certificate2 signingKey = keyChain.Cast<X509Certificate2>().SingleOrDefault(c => c.HasPrivateKey);
			if (signingKey == null)
				throw new ArgumentException("No signing key found in key chain", "keyChain");
		
			AsymmetricAlgorithm signingPrivateKey = signingKey.PrivateKey;
		
			Reference reference = new Reference { Uri = "" };
			// The enveloped-signature transform excludes the Signature element itself from the
			// digest, so appending it afterwards does not break the signature.
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
		
			SignedXml signedXml = new SignedXml(xml);
			signedXml.SigningKey = signingPrivateKey;
			signedXml.AddReference(reference);
		
			KeyInfo keyInfo = new KeyInfo();
		
			KeyInfoX509Data publicKeyProvider = new KeyInfoX509Data();
			// Every chain certificate is embedded so a verifier can build the chain from the
			// document alone.
			foreach (X509Certificate2 c in keyChain)
				publicKeyProvider.AddCertificate(c);
		
			keyInfo.AddClause(publicKeyProvider);
			signedXml.KeyInfo = keyInfo;
			signedXml.ComputeSignature();
			// Calling this on a document that already has a Signature leaves two, which
			// VerifySignedXML rejects.
			xml.DocumentElement.AppendChild(xml.ImportNode(signedXml.GetXml(), /*deep=*/true));
		}

		public static X509Certificate2 GetCertificateFromString(string certString)
		{
			// The string is expected to be base64 of the certificate's encoded bytes; bad base64
			// throws FormatException.
			return new X509Certificate2(Convert.FromBase64String(certString));
		}

		public static X509Certificate2 GetCertificateFromFile(string fileName)
		{
			return new X509Certificate2(fileName);
		}

		public static X509Certificate2Collection GetCertificateChain(string fileName, string password = null)
		{
			X509Certificate2Collection collection = new X509Certificate2Collection();
			// PersistKeySet keeps imported private keys stored beyond the collection's lifetime; a
			// null password is passed through as is.
			collection.Import(fileName, password, X509KeyStorageFlags.PersistKeySet);
			return collection;
		}

		private static string FMT(string message)
		{
			return string.Format("[Certificate] {0}", message);
		}
	}
}

namespace Minenex.Tools
{
	/// <summary>
	/// Lines have the form key: value. A line is skipped when it is empty, when its first non-blank
	/// character is ';', or when it has no ':'.
	/// </summary>
	public static class ConfigFile
	{
		private const char CONFIG_KEY_VALUE_SEPARATOR = ':';
		private const char CONFIG_COMMENT_PREFIX      = ';';
	
		/// <summary>
		/// Parses the specified file into a dictionary of key/value pairs. Malformed lines are skipped.
		/// </summary>
		public static Dictionary<string, string> Parse(string sFileName)
		{
			return Parse(sFileName, null);
		}



		/// <summary>
		/// Like Parse(fileName), but settings from the default dictionary will be used for missing entries in the config file.
		/// </summary>
		public static Dictionary<string, string> Parse(string sFileName, Dictionary<string, string> pDefault)
		{
			if (!File.Exists(sFileName))
				throw new FileNotFoundException(string.Format("Unable to locate config file: {0}", sFileName));
		
			Dictionary<string, string> pDictionary = new Dictionary<string, string>();
			string[] sConfigLines = File.ReadAllLines(sFileName);

			foreach (string sLine in sConfigLines)
			{
				string s = sLine;
				s = s.Trim();

				if (s.Length == 0)
				{
					continue; // empty
				}

				if (s.StartsWith(CONFIG_COMMENT_PREFIX.ToString()))
				{
					continue; // comment
				}

				string[] parts = s.Split(new char[] { CONFIG_KEY_VALUE_SEPARATOR }, 2);
				if (parts.Length != 2)
				{
					continue; // malformed
				}

				string sKey   = parts[0].Trim();
				string sValue = parts[1].Trim();
				// A repeated key keeps its last value.
				pDictionary[sKey] = sValue;
			}

			// With defaults, keys absent from the defaults are dropped from the result.
			if(pDefault != null)
				return Verify(pDictionary, pDefault);

			return pDictionary;
		}
	
	
		/// <summary>
		/// For each key present in the default dictionary, use pConfig[key] if it exists in pConfig, otherwise use pDefault[key].
		/// </summary>
		public static Dictionary<string, string> Verify(Dictionary<string, string> pConfig, Dictionary<string, string> pDefault)
		{
			Dictionary<string, string> pResult = new Dictionary<string, string>();
		
			// Example: config {a:1, x:9} with defaults {a:0, b:2} gives {a:1, b:2}.
			foreach (string s in pDefault.Keys)
			{
				if (pConfig.ContainsKey(s))
					pResult[s] = pConfig[s];
				else
					pResult[s] = pDefault[s];
			}
		
			return pResult;
		}
	}
}

namespace Minenex.Tools
{
	public static class Debugging
	{
		static Dictionary<object, int> m_pRecursionDepth = new Dictionary<object, int>();
		
		/// <summary>
		/// Only on Windows, and only when no debugger is attached, is the debugger launch prompt
		/// started.
		/// </summary>
		public static void Attach()
		{
			if (!Platform.IsWindows)
				return;
			
			if (Debugger.IsAttached)
				return;
		
			Debugger.Launch();
		}
		
		
		public static void Break()
		{
			if (!Platform.IsWindows)
				return;
			
			if (Debugger.IsAttached)
				Debugger.Break();
			else
				Debugger.Launch();
		}
		

		/// <summary>
		/// Counts stack frames whose method name equals the caller's name, including the caller's
		/// own frame. With the default of 2, a method that has re-entered itself once throws: the
		/// frames for A, A give a count of 2. Matching is by name only, so overloads or same-named
		/// methods elsewhere on the stack also count.
		/// </summary>
		public static void DetectRecursion(
			int iMaxDepth                               = 2,
			[CallerFilePath] string   sCallerFilePath   = "",
			[CallerLineNumber] int    iCallerLineNumber = 0,
			[CallerMemberName] string sCallerMemberName = ""
		)
		{
			StackTrace pStackTrace = new StackTrace();
			
			DebugLog.Debug(FMT, "Detect recursion in {0}:{1} - {2}", sCallerFilePath, iCallerLineNumber, sCallerMemberName);
			DebugLog.Debug(FMT, " - stack fram count: {0}", pStackTrace.FrameCount);
			
			int iCallerCount = 0;
			
			foreach (StackFrame sf in pStackTrace.GetFrames())
			{
				MethodBase pMethod = sf.GetMethod();
				
				if (pMethod.Name != sCallerMemberName)
					continue;
				
				++iCallerCount;
				
				if (iCallerCount >= iMaxDepth)
				{
					DebugLog.Error(FMT, "Recursion detected! Stack trace indicating {0}() is called {1} times:{2}{3}",
						pMethod.Name,
						iCallerCount,
						Environment.NewLine,
						pStackTrace
					);
					
					throw new InvalidProgramException(string.Format("Recursion detected! Stack trace indicating {0}() is called {1} times.",
						pMethod.Name,
						iCallerCount
					));
				}
			}
		}
		
		
		/// <summary>
		/// Call with true on entry and false on exit for the same identifier. With the default of
		/// 2, the second nested entry throws.
		/// </summary>
		public static void DetectRecursion(object pIdentifier, bool bInsideFunction, int iMaxDepth = 2)
		{
			if (!m_pRecursionDepth.ContainsKey(pIdentifier))
				m_pRecursionDepth[pIdentifier] = 0;
			
			if (bInsideFunction)
			{
				++(m_pRecursionDepth[pIdentifier]);
				
				if (m_pRecursionDepth[pIdentifier] >= iMaxDepth)
				{
					DebugLog.Error(FMT, "Recursion detected! Function ID {0} called itself {1} times:{2}{3}", pIdentifier, m_pRecursionDepth[pIdentifier], Environment.NewLine, new StackTrace());
					throw new InvalidProgramException(string.Format("Recursion detected! Function called itself {0} times.", m_pRecursionDepth[pIdentifier]));
				}
				
				if (m_pRecursionDepth[pIdentifier] > 1)
					DebugLog.Debug(FMT, "Call depth of {0} is now {1}", pIdentifier, m_pRecursionDepth[pIdentifier]);
			}
			else
			{
				--(m_pRecursionDepth[pIdentifier]);
				
				// More exits than entries for an identifier raise WTFException.
				if (m_pRecursionDepth[pIdentifier] < 0)
					throw new WTFException("Recursion depth is less than zero: are you using this function as intended?");
			}
		}



		/// <summary>
		/// Prefixes log messages from this class, as FMT in CertificateTools does for its own.
		/// </summary>
		private static string FMT(string sMessage)
		{
			return string.Format("[Debugging] {0}", sMessage);
		}
	}
}
