/*
 * Builds an in-memory base SiPolicy XML document that allows code chaining to a fixed set of
 * well-known roots, plus two signers defined by TBS hash. Each well-known root gets two Signer
 * entries: one referenced from the kernel-mode scenario and one, suffixed _UMCI, from the
 * user-mode scenario. The Store signer and the signer restricted by publisher and file attribute
 * are allowed in user mode only. Several IDs link sections to each other (ID_EKU_STORE,
 * ID_FILEATTRIB_REFRESH_POLICY, every ID_SIGNER_*), so renaming one means renaming every reference
 * to it.
 */
using System.Xml.Linq;

namespace ValbeLor.Wdac;

/// <summary>
/// A base policy that allows code signed through the well-known Microsoft roots, the Store signer and RefreshPolicy.exe.
/// </summary>
public static class MicrosoftSignersTemplate
{
    private const string PlatformId = "{2E07F7E4-194C-4D20-B7C9-6F44A6C5A234}";
    /// <summary>
    /// Used as both PolicyID and BasePolicyID, so the document is a base policy that names itself
    /// as its base.
    /// </summary>
    private const string TemplateId = "{9C8F1E21-5B0F-4F59-9A8B-0F3D2C6B7A11}";

    /// <summary>
    /// Every element name in Build is qualified with this namespace; an element created without it
    /// would be a different XName.
    /// </summary>
    private static XNamespace Ns => WdacPolicyXml.Ns;

    public static XDocument Build()
    {
        // Signers collects every Signer element, while kmci and umci collect the AllowedSigner
        // references that the two signing scenarios wrap later. Each reference must match a Signer
        // ID.
        var signers = new XElement(Ns + "Signers");
        var kmci = new XElement(Ns + "AllowedSigners");
        var umci = new XElement(Ns + "AllowedSigners");
        // Each root becomes a kernel-mode signer; with the seven roots listed below this gives
        // seven, e.g. ID_SIGNER_MICROSOFT_PRODUCT_1997.
        foreach (var (name, friendly, value) in WellKnownRoots)
        {
            signers.Add(Signer("ID_SIGNER_" + name, friendly,
                new XElement(Ns + "CertRoot", new XAttribute("Type", "Wellknown"), new XAttribute("Value", value))));
            kmci.Add(Allowed("ID_SIGNER_" + name));
        }
        // The same roots get a second set of signers under a _UMCI suffix, kept apart from the
        // kernel-mode IDs so each scenario references its own. This makes 14 signers so far and 16
        // after the two below.
        foreach (var (name, friendly, value) in WellKnownRoots)
        {
            signers.Add(Signer("ID_SIGNER_" + name + "_UMCI", friendly,
                new XElement(Ns + "CertRoot", new XAttribute("Type", "Wellknown"), new XAttribute("Value", value))));
            umci.Add(Allowed("ID_SIGNER_" + name + "_UMCI"));
        }
        // Combines a TBS root with a reference to ID_EKU_STORE, which is defined in the EKUs
        // section; this signer is also the document's single CiSigner.
        signers.Add(Signer("ID_SIGNER_STORE", "Microsoft MarketPlace PCA 2011",
            new XElement(Ns + "CertRoot", new XAttribute("Type", "TBS"), new XAttribute("Value", MarketPlacePca2011Tbs)),
            new XElement(Ns + "CertEKU", new XAttribute("ID", "ID_EKU_STORE"))));
        umci.Add(Allowed("ID_SIGNER_STORE"));
        // The root, the publisher name and the FileAttrib reference all apply together, tying this
        // signer to the file named in FileRules at or above its MinimumFileVersion.
        signers.Add(Signer("ID_SIGNER_MICROSOFT_REFRESH_POLICY", "Microsoft Code Signing PCA 2011",
            new XElement(Ns + "CertRoot", new XAttribute("Type", "TBS"), new XAttribute("Value", CodeSigningPca2011Tbs)),
            new XElement(Ns + "CertPublisher", new XAttribute("Value", "Microsoft Corporation")),
            new XElement(Ns + "FileAttribRef", new XAttribute("RuleID", "ID_FILEATTRIB_REFRESH_POLICY"))));
        umci.Add(Allowed("ID_SIGNER_MICROSOFT_REFRESH_POLICY"));

        // The null third XDeclaration argument means no standalone attribute is written. Child
        // sections are serialized in exactly the order listed here.
        return new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement(Ns + "SiPolicy",
                new XAttribute("PolicyType", "Base Policy"),
                new XElement(Ns + "VersionEx", "10.0.3.0"),
                new XElement(Ns + "PolicyID", TemplateId),
                new XElement(Ns + "BasePolicyID", TemplateId),
                new XElement(Ns + "PlatformID", PlatformId),
                new XElement(Ns + "Rules",
                    Rule("Enabled:Unsigned System Integrity Policy"), Rule("Enabled:UMCI"),
                    Rule("Enabled:Inherit Default Policy"), Rule("Enabled:Dynamic Code Security"),
                    Rule("Enabled:Update Policy No Reboot"), Rule("Enabled:Allow Supplemental Policies")),
                new XElement(Ns + "EKUs", new XElement(Ns + "EKU",
                    new XAttribute("ID", "ID_EKU_STORE"), new XAttribute("FriendlyName", "Windows Store EKU - 1.3.6.1.4.1.311.76.3.1 Windows Store"), new XAttribute("Value", StoreEku))),
                new XElement(Ns + "FileRules", new XElement(Ns + "FileAttrib",
                    new XAttribute("ID", "ID_FILEATTRIB_REFRESH_POLICY"), new XAttribute("FriendlyName", "RefreshPolicy.exe FileAttribute"),
                    new XAttribute("FileName", "RefreshPolicy.exe"), new XAttribute("MinimumFileVersion", "10.0.19042.0"))),
                signers,
                new XElement(Ns + "SigningScenarios",
                    new XElement(Ns + "SigningScenario", new XAttribute("Value", 131), new XAttribute("ID", "ID_SIGNINGSCENARIO_KMCI"),
                        new XAttribute("FriendlyName", "Kernel Mode Signing Scenario"), new XElement(Ns + "ProductSigners", kmci)),
                    new XElement(Ns + "SigningScenario", new XAttribute("Value", 12), new XAttribute("ID", "ID_SIGNINGSCENARIO_UMCI"),
                        new XAttribute("FriendlyName", "User Mode Signing Scenario"), new XElement(Ns + "ProductSigners", umci))),
                new XElement(Ns + "UpdatePolicySigners"),
                new XElement(Ns + "CiSigners", new XElement(Ns + "CiSigner", new XAttribute("SignerId", "ID_SIGNER_STORE"))),
                new XElement(Ns + "HvciOptions", 0),
                new XElement(Ns + "Settings", new XElement(Ns + "Setting",
                    new XAttribute("Provider", "AllHostIds"), new XAttribute("Key", "{0468C085-CA5B-11D0-AF08-00609797F0E0}"), new XAttribute("ValueName", "EnterpriseDefinedClsId"),
                    new XElement(Ns + "Value", new XElement(Ns + "Boolean", "true"))))));
    }

    /// <summary>
    /// Wraps one option string, e.g. "Enabled:UMCI", in Rule/Option as the Rules section expects.
    /// </summary>
    private static XElement Rule(string option) => new(Ns + "Rule", new XElement(Ns + "Option", option));
    private static XElement Allowed(string id) => new(Ns + "AllowedSigner", new XAttribute("SignerId", id));
    /// <summary>
    /// Puts the ID and Name attributes first and then the given content in order, e.g. CertRoot
    /// before CertEKU for the Store signer.
    /// </summary>
    private static XElement Signer(string id, string name, params XElement[] content) =>
        new(Ns + "Signer", new object[] { new XAttribute("ID", id), new XAttribute("Name", name) }.Concat(content).ToArray());

    /// <summary>
    /// These three strings are copied verbatim into attribute values: the two hashes into CertRoot
    /// Value with Type TBS, and StoreEku into the EKU element's Value.
    /// </summary>
    internal const string MarketPlacePca2011Tbs = "FC9EDE3DCCA09186B2D3BF9B738A2050CB1A554DA2DCADB55F3F72EE17721378";
    internal const string CodeSigningPca2011Tbs = "F6F717A43AD9ABDDC8CEFDDE1C505462535E7D1307E630F9544A2D14FE8BF26E";
    internal const string StoreEku = "010a2b0601040182374c0301";

    /// <summary>
    /// These short values go into CertRoot with Type Wellknown, not TBS.
    /// Names must stay unique, since they form the signer IDs.
    /// </summary>
    internal static readonly IReadOnlyList<(string Name, string FriendlyName, string Value)> WellKnownRoots = new[]
    {
        ("MICROSOFT_PRODUCT_1997", "MincryptKnownRootMicrosoftProductRoot1997", "04"),
        ("MICROSOFT_PRODUCT_2001", "MincryptKnownRootMicrosoftProductRoot2001", "05"),
        ("MICROSOFT_PRODUCT_2010", "MincryptKnownRootMicrosoftProductRoot2010", "06"),
        ("MICROSOFT_STANDARD_2011", "MincryptKnownRootMicrosoftStandardRoot2011", "07"),
        ("MICROSOFT_CODEVERIFICATION_2006", "MincryptKnownRootMicrosoftCodeVerificationRoot2006", "08"),
        ("DRM", "MincryptKnownRootMicrosoftDMDRoot2005", "0C"),
        ("MICROSOFT_FLIGHT_2014", "MincryptKnownRootMicrosoftFlightRoot2014", "0E"),
    };
}
