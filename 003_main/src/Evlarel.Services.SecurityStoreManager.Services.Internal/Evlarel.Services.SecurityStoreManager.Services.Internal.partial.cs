#pragma warning disable 108
namespace Evlarel.Services.SecurityStoreManager.Services.Internal
{
    
    /// <summary>
    /// Service for manipulating a certificate identity store.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.RscServiceAttribute(@"Evlarel")]
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public interface IIdentityStoreManagementService
    {
        /// <summary>
        /// List the names of all identity stores.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)1)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        string[] ListStores();
        
        /// <summary>
        /// Add a new identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)2)]
        SecurityConfigurationError AddStore([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName);
        
        /// <summary>
        /// Delete an identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)3)]
        SecurityConfigurationError DeleteStore([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName);
        
        /// <summary>
        /// Rename an identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)4)]
        SecurityConfigurationError RenameStore([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string oldName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string newName);
        
        /// <summary>
        /// Read the public part of the key pair (DER-encoded SubjectPublicKeyInfo).
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)5)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.CppTypeAttribute(@"byte")]
        byte[] ReadPublicKey([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, out SecurityConfigurationError error);
        
        /// <summary>
        /// Set the whole key pair (DER-encoded PrivateKeyInfo ("PKCS#8")).
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)6)]
        SecurityConfigurationError SetKeyPair([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, [global::Evlarel.Base.Rsc.Commons.Services.CppTypeAttribute(@"byte")] byte[] data);
        
        /// <summary>
        /// Reads the DER-encoded certificate.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)7)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.CppTypeAttribute(@"byte")]
        byte[] ReadCertificate([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, out SecurityConfigurationError error);
        
        /// <summary>
        /// Returns a list of the trusted certificate names and certificate revocation list names of an identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)8)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        ItemInfo[] List([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, StoreListType listType, out SecurityConfigurationError error);
        
        /// <summary>
        /// Add a new item to a list of an identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)9)]
        SecurityConfigurationError AddToList([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, StoreListType listType, [global::Evlarel.Base.Rsc.Commons.Services.CppTypeAttribute(@"byte")] byte[] certificateData);
        
        /// <summary>
        /// Delete an existing item to a list of an identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)10)]
        SecurityConfigurationError DeleteFromList([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, StoreListType listType, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(128)] string certificateName);
        
        /// <summary>
        /// Checks if data in identity store is editable
        /// </summary>
        /// <returns>
        /// returns true if data is editable
        /// </returns>
        /// <param name="storeName">
        /// storeName in which we have to check if data is editable or not.
        /// </param>
        /// <param name="error">
        /// error out parameter with error if we face as error.
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)17)]
        bool IsEditable([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, out SecurityConfigurationError error);
        
        /// <summary>
        /// Get the certificate or CRL data from identity store
        /// </summary>
        /// <returns>
        /// Returns raw data of certificate
        /// </returns>
        /// <param name="storeName">
        /// Name of story in which we have to search certificate
        /// </param>
        /// <param name="listType">
        /// Certificate store list type
        /// </param>
        /// <param name="certificateName">
        /// Name of certificate
        /// </param>
        /// <param name="error">
        /// Error if certificate couldn't found
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)11)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.CppTypeAttribute(@"byte")]
        byte[] GetData([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, StoreListType listType, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string certificateName, out SecurityConfigurationError error);
        
        /// <summary>
        /// Generate a new key pair in the private key part of an identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)12)]
        SecurityConfigurationError GenerateKeyPair([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, KeyPairType type);
        
        /// <summary>
        /// Generate the certificate signing request (CSR) for the key pair found in the private key part of an identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)13)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.CppTypeAttribute(@"byte")]
        byte[] GenerateCSR([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, out SecurityConfigurationError error);
        
        /// <summary>
        /// Set the certificate, that was signed based upon the CSR with the corresponding key pair, in the private key part of an existing identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)14)]
        SecurityConfigurationError SetCertificate([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, [global::Evlarel.Base.Rsc.Commons.Services.CppTypeAttribute(@"byte")] byte[] certificateData);
        
        /// <summary>
        /// Verifies if the certificate matches with the private private key
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)15)]
        bool VerifyCertMatchesWithPrivateKey([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, out SecurityConfigurationError error);
        
        /// <summary>
        /// Returns the keytype of private key
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)16)]
        KeyPairType GetKeyType([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, out SecurityConfigurationError error);
    }
    
    /// <summary>
    /// Service for reading the legacy security configuration.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.RscServiceAttribute(@"Evlarel")]
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public interface IStoreInfoService
    {
        /// <summary>
        /// Read content from an identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)1)]
        IdentityStoreContentInfo GetIdentityStoreContentInfo([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, out SecurityConfigurationError error);
        
        /// <summary>
        /// Read content from a trust store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)2)]
        TrustStoreContentInfo GetTrustStoreContentInfo([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, out SecurityConfigurationError error);
    }
    
    /// <summary>
    /// Service for manipulating a certificate trust store.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.RscServiceAttribute(@"Evlarel")]
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public interface ITrustStoreManagementService
    {
        /// <summary>
        /// List the names of all trust stores.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)1)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        string[] ListStores();
        
        /// <summary>
        /// Add a new trust store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)2)]
        SecurityConfigurationError AddStore([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string trustStoreName);
        
        /// <summary>
        /// Delete a trust store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)3)]
        SecurityConfigurationError DeleteStore([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string trustStoreName);
        
        /// <summary>
        /// Rename a trust store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)4)]
        SecurityConfigurationError RenameStore([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string oldName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string newName);
        
        /// <summary>
        /// Returns a list of the trusted certificate names and certificate revocation list names of an identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)5)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        ItemInfo[] List([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string trustStoreName, StoreListType listType, out SecurityConfigurationError error);
        
        /// <summary>
        /// Add a trusted certificate to a trust store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)6)]
        SecurityConfigurationError AddToList([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string trustStoreName, StoreListType listType, [global::Evlarel.Base.Rsc.Commons.Services.CppTypeAttribute(@"byte")] byte[] certificateData);
        
        /// <summary>
        /// Delete a trusted item (certificate or CRL) from a trust store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)7)]
        SecurityConfigurationError DeleteFromList([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string trustStoreName, StoreListType listType, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(128)] string certificateName);
        
        /// <summary>
        /// Get the certificate or CRL data from store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)8)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.CppTypeAttribute(@"byte")]
        byte[] GetData([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string trustStoreName, StoreListType listType, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string certificateName, out SecurityConfigurationError error);
        
        /// <summary>
        /// Checks if data in trust store is editable
        /// </summary>
        /// <returns>
        /// returns true if data is editable
        /// </returns>
        /// <param name="storeName">
        /// storeName in which we have to check if data is editable or not.
        /// </param>
        /// <param name="error">
        /// error out parameter with error if we face as error.
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)9)]
        bool IsEditable([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string storeName, out SecurityConfigurationError error);
    }
    
    /// <summary>
    /// Snapshot of one identity store returned by IStoreInfoService.GetIdentityStoreContentInfo.
    /// Its fields cover in one reply what IsEditable, GetKeyType, List and
    /// VerifyCertMatchesWithPrivateKey of IIdentityStoreManagementService return one call at a
    /// time.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public struct IdentityStoreContentInfo
    {
        /// <summary>
        /// Name of the identity store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        public string StoreName;
        /// <summary>
        /// A bool defaults to false, so a snapshot that leaves this field unset reads as not
        /// editable.
        /// </summary>
        public bool IsEditable;
        /// <summary>
        /// KeyPairType.None is 0, so a snapshot that leaves this field unset reports None.
        /// </summary>
        public KeyPairType Keytype;
        /// <summary>
        /// Each entry names its own list in Type. Match entries on Type, not on their position in
        /// the array.
        /// </summary>
        public StoreListTypeContent[] StoreContents;
        /// <summary>
        /// Defaults to false, so an unset field reads the same as a certificate that does not match
        /// the key.
        /// </summary>
        public bool KeyMatchesCertificate;
    }
    
    /// <summary>
    /// One certificate or CRL entry of a store list. The field prefixes follow the two InfoType
    /// members: Cert fields for certificates, Crl fields for revocation lists.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public struct ItemInfo
    {
        /// <summary>
        /// Cert is 0, so default(ItemInfo) reports a certificate even when nothing was filled in.
        /// </summary>
        public enum InfoType
        {
            Cert = 0,
            CRL = 1,
        }
        public InfoType Type;
        /// <summary>
        /// Capped at 128 characters, the same limit DeleteFromList places on certificateName in
        /// both store services.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(128)]
        public string Identifier;
        /// <summary>
        /// A certificate serial number is at most 20 octets. That is 40 hex characters, well under
        /// the 128-character cap.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(128)]
        public string CertSerialNumberHex;
        /// <summary>
        /// ISO 8601 text with a 32-character cap. A UTC form such as yyyy-MM-ddTHH:mm:ssZ takes 20
        /// characters, which leaves room for fractions or an offset.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(32)]
        public string CertValidityNotBeforeIso8601;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(32)]
        public string CertValidityNotAfterIso8601;
        /// <summary>
        /// RFC 2253 distinguished names get 256 characters, twice the 128 allowed for the common
        /// name alone.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(256)]
        public string CertSubjectRfc2253;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(128)]
        public string CertSubjectAttributeCommonName;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(256)]
        public string CertIssuerRfc2253;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(128)]
        public string CertIssuerAttributeCommonName;
        /// <summary>
        /// CRL numbers are hex text with the same 128-character cap as certificate serial numbers.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(128)]
        public string CrlNumberHex;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(256)]
        public string CrlIssuerRfc2253;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(128)]
        public string CrlIssuerAttributeCommonName;
        /// <summary>
        /// Same 32-character ISO 8601 cap as the certificate validity fields.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(32)]
        public string CrlThisUpdateIso8601;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(32)]
        public string CrlNextUpdateIso8601;
    }
    
    /// <summary>
    /// GenerateKeyPair takes these values and GetKeyType returns them as numbers, so existing
    /// members must keep their numbers.
    /// </summary>
    public enum KeyPairType
    {
        /// <summary>
        /// None is 0, which is also the default of the Keytype field in IdentityStoreContentInfo.
        /// </summary>
        None = 0,
        /// <summary>
        /// The RSA sizes are modulus bits. A 2048-bit modulus is 256 bytes and a 4096-bit modulus
        /// is 512 bytes.
        /// </summary>
        RSA_2048 = 1,
        RSA_4096 = 2,
        /// <summary>
        /// The TPM variants are values of their own, separate from the plain RSA ones, so a switch
        /// on this enum must list them separately.
        /// </summary>
        RSA_TPM_2048 = 3,
        ECDSA_TPM_SECP256R1 = 4,
    }
    
    /// <summary>
    /// Status of the store services. Every method except the two ListStores calls returns it or
    /// passes it out, so ListStores has no way to report a failure. None is 0, so
    /// default(SecurityConfigurationError) means no error.
    /// </summary>
    public enum SecurityConfigurationError
    {
        None = 0,
        StoreNotFound = 1,
        ItemNotFound = 2,
        IOError = 3,
        ListTypeNotSupported = 4,
        DecodeError = 5,
        NotImplemented = 6,
        KeyTypeNotSupported = 7,
        ReadOnly = 8,
        /// <summary>
        /// This is not the last code: StoreExists (10) and UnknownKeyType (11) come after it. The
        /// highest value is therefore no catch-all bound.
        /// </summary>
        UnknownError = 9,
        StoreExists = 10,
        /// <summary>
        /// Separate from KeyTypeNotSupported (7). Callers tell the two apart only by number.
        /// </summary>
        UnknownKeyType = 11,
    }
    
    /// <summary>
    /// Shared by identity stores and trust stores. It selects which list List, AddToList,
    /// DeleteFromList and GetData act on. TrustList is 0 and therefore the default.
    /// </summary>
    public enum StoreListType
    {
        TrustList = 0,
        IssuerList = 1,
        TrustCrlList = 2,
        IssuerCrlList = 3,
    }
    
    /// <summary>
    /// Pairs one store list with its items. It is used in the StoreContents arrays of both
    /// content-info structs.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public struct StoreListTypeContent
    {
        public StoreListType Type;
        public ItemInfo[] Content;
    }
    
    /// <summary>
    /// Snapshot of one trust store for IStoreInfoService.GetTrustStoreContentInfo. It has no key
    /// type or key-match field, matching ITrustStoreManagementService, which offers no key-pair
    /// calls.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public struct TrustStoreContentInfo
    {
        /// <summary>
        /// Name of the trust store.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        public string StoreName;
        /// <summary>
        /// Defaults to false, so a snapshot that leaves this field unset reads as not editable.
        /// </summary>
        public bool IsEditable;
        public StoreListTypeContent[] StoreContents;
    }
    

}
