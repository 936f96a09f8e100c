/*
 * Signs an XML document with an RSA key using an enveloped XML-DSig signature, then writes it out
 * either as plain XML or gzip-compressed and AES-encrypted. The constructor parses an XML-format
 * RSA key once into a provider that every SignXmlFile call and Dispose share. Signing loads the
 * whole document, digests it without the signature element, appends the signature under the root
 * element, and then serializes the document through a writer whose target depends on the
 * encryption flag. The small static helpers each cast their object arguments and make one
 * framework call.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Core;

namespace SolriNix.XMLDsig
{
    public sealed partial class LicenseSigner : IDisposable
    {
        /// <summary>
        /// RSA provider built from the constructor's key. It signs documents, supplies the modulus
        /// for the encryption key, and is released by Dispose, after which this instance must not
        /// sign again.
        /// </summary>
        private readonly object rsa;

        /// <summary>
        /// A malformed key throws from here and leaves no provider behind, because
        /// CreateCryptoService disposes its own provider on failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicenseSigner(string privateRsaKey)
        {
            Initialize();

            RegisterInstance(this);

            rsa = CreateCryptoProvider(privateRsaKey);
        }

        /// <summary>
        /// The 384 is only a starting size, because FromXmlString replaces the key with the
        /// imported one, so the modulus length follows the supplied key. If the import throws, for
        /// example on a null or malformed string, the provider is disposed and the bare throw
        /// rethrows the original exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RSACryptoServiceProvider CreateCryptoService(object privateRsaKey)
        {
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider(384);

            try
            {
                ImportXmlKey(provider, privateRsaKey);
            }
            catch
            {
                DisposeProvider(provider);

                throw;
            }

            return provider;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            DisposeProvider(rsa);
        }

        /// <summary>
        /// The reader is disposed when signing ends, but with default reader settings xmlDocStream
        /// itself stays open for the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SignXmlFile(Stream xmlDocStream, Stream outStream, bool enableEncryption)
        {
            using (XmlReader reader = (XmlReader)CreateXmlReader(xmlDocStream))
            {
                SignXmlFile(reader, outStream, enableEncryption);
            }
        }

        /// <summary>
        /// The input is parsed and signed fully in memory before any output stream is built, so a
        /// parse or signing failure writes nothing to outStream.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SignXmlFile(XmlReader xmlDocReader, Stream outStream, bool enableEncryption)
        {
            XmlDocument document = new XmlDocument();

            // Whitespace-only text nodes are dropped at load, so the signed and written document
            // carries none of the input's indentation.
            SetPreserveWhitespace(document, false);

            LoadXmlDocument(document, xmlDocReader);

            SignedXml signedXml = new SignedXml(document);

            SetSigningKey(signedXml, rsa);

            Reference reference = new Reference();

            // An empty URI makes the reference cover the entire containing document.
            SetReferenceUri(reference, string.Empty);

            // The enveloped transform leaves the Signature element out of the digest, so the
            // signature can be appended inside the same document afterwards without changing what
            // was signed. Passing false keeps comments out of the canonical form.
            XmlDsigEnvelopedSignatureTransform transform = new XmlDsigEnvelopedSignatureTransform(false);

            AddReferenceTransform(reference, transform);

            AddSignedReference(signedXml, reference);

            ComputeXmlSignature(signedXml);

            XmlElement signature = (XmlElement)GetSignatureXml(signedXml);

            // The signature element belongs to another owner document, so it is imported before
            // being appended as the last child of the root element.
            AppendChildNode(GetDocumentElement(document), ImportNode2(document, signature, true));

            AesManaged aes = null;

            CryptoStream cryptoStream = null;

            GZipStream gzipStream = null;

            try
            {
                Stream targetStream;

                if (enableEncryption)
                {
                    // Only public parameters are exported. Bytes 0–15 of the modulus become the IV
                    // and bytes 16–47 the key: a 48-byte modulus is used in full, while a 128-byte
                    // modulus gives the same 16-byte IV and 32-byte key and leaves bytes 48 onward
                    // unused.
                    byte[] modulus = ExportRsaParameters(rsa, false).Modulus;

                    byte[] key = modulus.Skip(16).Take(32).ToArray();

                    byte[] iv = modulus.Take(16).ToArray();

                    aes = new AesManaged();

                    cryptoStream = new CryptoStream(outStream, (ICryptoTransform)CreateAesEncryptor(aes, key, iv), CryptoStreamMode.Write);

                    // Data flows writer → gzip → AES → outStream, so compression happens before
                    // encryption. leaveOpen true stops disposal of the gzip stream from also
                    // closing the CryptoStream, which is disposed separately.
                    gzipStream = new GZipStream(cryptoStream, CompressionMode.Compress, true);

                    targetStream = gzipStream;
                }
                else
                {
                    targetStream = outStream;
                }

                XmlWriterSettings settings = new XmlWriterSettings();

                SetConformanceLevel(settings, ConformanceLevel.Document);

                // The writer is disposed inside the try so its buffered output reaches the target
                // before the finally block closes the streams beneath it.
                using (XmlWriter writer = (XmlWriter)CreateXmlWriter(targetStream, settings))
                {
                    WriteNodeTo(document, writer);
                }
            }
            finally
            {
                // Order matters: the gzip stream writes its last compressed block into the
                // CryptoStream, which then writes its final padded block to outStream. Disposing
                // the CryptoStream also closes outStream, whereas the plain path leaves outStream
                // open.
                DisposeAndSetNull(ref gzipStream);

                DisposeAndSetNull(ref cryptoStream);

                DisposeAndSetNull(ref aes);
            }
        }

        /// <summary>
        /// Clears the caller's variable before calling Dispose, so the reference is gone even if
        /// Dispose throws. A null variable is left alone, so a second call on the same variable
        /// does nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DisposeAndSetNull<T>(ref T disposable) where T : class, IDisposable
        {
            if (default(T) != ((object)disposable))
            {
                var current = disposable;

                disposable = default(T);

                current.Dispose();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize()
        {
            Bootstrap.Reserve();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CreateCryptoProvider(object privateRsaKey)
        {
            return CreateCryptoService(privateRsaKey);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ImportXmlKey(object algorithm, object xmlKey)
        {
            ((AsymmetricAlgorithm)algorithm).FromXmlString((string)xmlKey);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void DisposeProvider(object algorithm)
        {
            ((AsymmetricAlgorithm)algorithm).Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CreateXmlReader(object stream)
        {
            return XmlReader.Create((Stream)stream);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void DisposeObject(object disposable)
        {
            ((IDisposable)disposable).Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPreserveWhitespace(object document, bool preserveWhitespace)
        {
            ((XmlDocument)document).PreserveWhitespace = preserveWhitespace;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadXmlDocument(object document, object reader)
        {
            ((XmlDocument)document).Load((XmlReader)reader);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSigningKey(object signedXml, object key)
        {
            ((SignedXml)signedXml).SigningKey = (AsymmetricAlgorithm)key;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetReferenceUri(object reference, object uri)
        {
            ((Reference)reference).Uri = (string)uri;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddReferenceTransform(object reference, object transform)
        {
            ((Reference)reference).AddTransform((Transform)transform);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddSignedReference(object signedXml, object reference)
        {
            ((SignedXml)signedXml).AddReference((Reference)reference);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ComputeXmlSignature(object signedXml)
        {
            ((SignedXml)signedXml).ComputeSignature();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSignatureXml(object signedXml)
        {
            return ((SignedXml)signedXml).GetXml();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDocumentElement(object document)
        {
            return ((XmlDocument)document).DocumentElement;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ImportNode2(object document, object node, bool deep)
        {
            return ((XmlDocument)document).ImportNode((XmlNode)node, deep);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object AppendChildNode(object parent, object child)
        {
            return ((XmlNode)parent).AppendChild((XmlNode)child);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RSAParameters ExportRsaParameters(object rsaAlgorithm, bool includePrivateParameters)
        {
            return ((RSA)rsaAlgorithm).ExportParameters(includePrivateParameters);
        }

        /// <summary>
        /// AesManaged defaults to CBC mode with PKCS7 padding, which this encryptor uses with the
        /// given key and IV.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CreateAesEncryptor(object algorithm, object key, object iv)
        {
            return ((SymmetricAlgorithm)algorithm).CreateEncryptor((byte[])key, (byte[])iv);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetConformanceLevel(object settings, ConformanceLevel conformanceLevel)
        {
            ((XmlWriterSettings)settings).ConformanceLevel = conformanceLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CreateXmlWriter(object stream, object settings)
        {
            return XmlWriter.Create((Stream)stream, (XmlWriterSettings)settings);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteNodeTo(object node, object writer)
        {
            ((XmlNode)node).WriteTo((XmlWriter)writer);
        }
    }
}
