/*
 * Gathers the application's fixed settings in one static class: display names, validation
 * switches, update version thresholds, web links, identifiers for the validation file, registry
 * key and named pipe, a buffer size, and the Markdown agreement text. Nothing here changes at
 * runtime, so members can be read in any order and from any thread. Two members build user-facing
 * update text on demand. Both decide whether to mention the Microsoft Store by the same whitespace
 * test on MICROSOFT_STORE_LINK.
 */
namespace GUI_App;

/// <summary>
/// The class is static, so it cannot be instantiated, has no per-instance state, and every member
/// is reached as AppConfig.Member. Const members are copied into the compiled code of each caller,
/// so a caller built against an earlier value keeps that value until it is rebuilt. The static
/// readonly fields, the property and the methods are read at runtime instead.
/// </summary>
public static class AppConfig
{
    // ===== Basic application info =====
    public const string APP_NAME = "Pelnetia File Manager";

    // ===== Display name in dialog titles and messages (PascalCase) =====
    public const string DISPLAY_NAME = "Pelnetia File Manager";

    // ===== Network validation switch =====
    // If false: skip all network checks and network reasons (NoNetwork/NotActivated).
    // If true: keep current behavior (perform required/optional update & server validation as implemented).
    public static readonly bool EnableValidation = true;

    /// <summary>
    /// A plain runtime flag with no logic attached. Nothing in this class reads it or
    /// EnableValidation, so its effect depends entirely on the code that consults it.
    /// </summary>
    public static readonly bool AllowVM = true;

    // ==================================================================================================================================================================

    // ===== Required / Optional update prompt link version =====
    // RequiredApp: Required minimum version; below this the user MUST update to continue launching.
    // OptionalApp: Suggested version; below this but >= Required will show an "optional update" prompt.
    // At or above OptionalApp: no prompt.
    // Version format: a.b.c.d — allow 1-4 digits per segment (e.g., 1.0.0.0)
    public const string Required_app_version_flag = "1.0.0.0";
    /// <summary>
    /// Both thresholds hold the same value. Under the rule stated above, the band that is at or
    /// above Required but below Optional is therefore empty: a version either must update or gets
    /// no prompt. Keep this value at or above the required one, or that band loses its meaning.
    /// </summary>
    public const string Optional_app_version_flag = "1.0.0.0";

    // Official links
    public const string PELNETIA_TECH_LINK = "https://vendor.example/";
    /// <summary>
    /// GetUpdateLinksText does not use these link constants. It writes the same links as literal
    /// text, so changing a link here leaves that text unchanged, and both places need editing
    /// together.
    /// </summary>
    public const string APP_PAGE_LINK = "https://vendor.example/filemanager.html";
    /// <summary>
    /// The update notes name this direct MSI download as the fallback to use when a Microsoft Store
    /// update has not appeared yet.
    /// </summary>
    public const string DIRECT_DOWNLOAD_LINK = "https://downloads.vendor.example/releases/FileManager.msi";
    /// <summary>
    /// This is the only link whose presence is tested. If it is empty or whitespace, UPDATE_NOTES
    /// and GetUpdateLinksText both drop their Store bullet, while the other links are always
    /// listed. As a non-blank const, it currently passes both tests, so the Store bullet always
    /// appears.
    /// </summary>
    public const string MICROSOFT_STORE_LINK = "https://apps.microsoft.com/store/detail/YOUR_STORE_PRODUCT_ID";

    // ===== License validation file name (PascalCase) =====
    public const string VALIDATION_FILE_NAME = "Pelnetia_File_Manager.json";

    // ===== License validation constants =====
    public const int ACTIVATION_TRANSFORM_SHIFT = 3;

    // ===== Buffer configuration =====
    public const int BUFFER_SIZE = 4096;

    // ===== Registry path for license storage =====
    public static readonly string REGISTRY_PATH = @"Software\Pelnetia Tech\Pelnetia File Manager";

    // ===== Named pipe for license validation =====
    public static readonly string PIPE_NAME = @"\\.\pipe\AppValidate_Pelnetia File Manager";

    // ===== Update notes (PascalCase) =====
    public static string UPDATE_NOTES
    {
        // The text is rebuilt on every read rather than cached. That is cheap, since it only joins
        // three short pieces.
        get
        {
            // The conditional sits in parentheses because, inside an interpolation hole, a bare ?:
            // would have its colon read as the start of a format string. With the current
            // non-blank Store link, the result is three lines: "Note:", the Store delay bullet,
            // and the trial-only bullet, with no trailing newline. With a blank link the middle
            // line disappears and "Note:" is followed directly by the trial bullet.
            return $"Note:\n" +
                   $"{(string.IsNullOrWhiteSpace(MICROSOFT_STORE_LINK) ? "" : "• Microsoft Store updates may take up to one day to appear. If you cannot wait, please use the direct download link.\n")}" +
                   $"• Required updates are enforced only for trial users. Licensed (paid) users are not required to update.";
        }
    }

    // Support
    public const string SUPPORT_EMAIL = "support@vendor.example";

    // Returns the update links in a safe way (no double-concatenation of labels/URLs)
    public static string GetUpdateLinksText()
    {
        // Keep formatting consistent and easy to localize in the future
        string content = "Please download the latest version from one of the following:\n\n" +
                         "• Pelnetia Tech: https://vendor.example/\n" +
                         "• App page: https://vendor.example/filemanager.html\n" +
                         "• Direct download (MSI): https://downloads.vendor.example/releases/FileManager.msi";
        // IsNullOrWhiteSpace counts a whitespace-only link as absent. This is the same test
        // UPDATE_NOTES uses, so the Store bullet is either in both texts or in neither.
        if (!string.IsNullOrWhiteSpace(MICROSOFT_STORE_LINK))
        {
            // The bullet starts with a newline because the base text ends without one after the
            // MSI line. Either way, the returned text has no trailing newline.
            content += "\n• Microsoft Store: https://apps.microsoft.com/store/detail/YOUR_STORE_PRODUCT_ID";
        }
        // A fresh string is returned on each call. The Store line, when present, is always last,
        // after the three fixed bullets.
        return content;
    }

    // Returns the Terms and Privacy content shown in the agreement window
    // This is just the page for payment terms (no impact on app code)
    public static readonly string TERMS_AND_PRIVACY_INFO =
    @"
# Pelnetia File Manager — Software License Agreement

**Copyright © 2025 MelroRa. All rights reserved**.

---

## 1. License Grant

This software is licensed, not sold. This Software License Agreement (the **""License""**) grants you, the purchaser, the right to use Pelnetia File Manager software (the **""Software""**) subject to the following terms and conditions.

---

## 2. Commercial Terms

- **Device Limit:** Each license may be active on ONE (1) computer/device at a time
- **Binding:** The activation code may be associated with a device for license verification purposes
- **Transferability:** The license is locked to the originally activated device and is non-transferable
- **Multiple Devices:** Separate licenses are required for simultaneous use on multiple devices
- **Duration:** Once activated, the license provides permanent (lifetime) access on the licensed device

---

## 3. License Transfer Policy

The license is locked to the device on which it is first activated and is **non-transferable**.

Because activation codes are device-bound and validate offline, an issued code cannot be revoked or disabled once delivered. A transfer could therefore never remove the original device's ability to use the Software, allowing a single license to cover two computers.

No transfer requests will be approved, and no replacement activation code will be issued for a different device.

A license migration (Section 5.3) is **not** a transfer. It reissues an activation code for **the same device only**, and only when an existing code stops working in a newer version of the Software. It never enables activation on a different device.

---

## 4. Restrictions

You may **NOT**:

- Use a single license simultaneously on multiple devices
- Reverse engineer, decompile, or disassemble the Software
- Redistribute, sell, rent, lease, or sublicense the Software
- Modify or create derivative works of the Software
- Circumvent, disable, or interfere with the Software's licensing mechanisms

---

## 5. Version Compatibility and License Migration

### 5.1 Version-Specific Activation

Activation codes may be issued for a specific version or version range of the Software. The author does not guarantee that an activation code issued for one version will remain valid or functional in future versions. Purchasers are encouraged to keep a record of the version for which their activation code was issued.

### 5.2 Retention of Prior Versions

As older versions of the Software may not remain publicly available after newer releases are published, purchasers are strongly encouraged to retain a local copy of the version for which their activation code was originally issued.

**TIP:** Keep a local backup of the installer and activation key for the version you activated. This helps ensure uninterrupted access if future versions introduce activation changes or compatibility differences.

### 5.3 License Migration

Migration is available in **one situation only**: an activation code that previously worked has **stopped working in a newer version of the Software**.

If your activation code still works, no migration will be issued. Migration is not offered for any other reason.

A migrated activation code is issued **for the same device only.** It cannot be used to activate the Software on a different computer. Changing device remains a transfer, which Section 3 does not permit.

Migration requests must be submitted through the support channels listed in Section 6. Migration is offered at the sole discretion of the Software author and may require verification of the original purchase and of the device the code was issued for.

### 5.4 No Guarantee of Migration Availability

While reasonable efforts will be made to accommodate migration requests, no guarantee is made that migration will be available for every version or circumstance.

---

## 6. Technical Support

- Technical support is provided on a **per-license** basis.
- Support is available through the specified **Discord** channel.
- **Email:** support@vendor.example

---

## 7. Activation, Offline Use, and License Recovery

### 7.1 Offline Usage

Once the Software has been properly activated, it may be used without a continuous Internet connection.

The Software does not require ongoing communication with the author's servers to continue functioning after activation.

### 7.2 Offline Activation Capability

Purchasers may activate and recover access to their Software using their issued activation key without permanent reliance on the author's servers.

The activation key serves as the purchaser's proof of license ownership and should be retained in a safe location.

### 7.3 Automatic Activation Convenience

For user convenience, the Software may automatically verify and reactivate a valid license when launched on an authorized device, including after a Windows reinstallation, system reset, or similar event.

This automatic process is provided as a convenience feature and is not intended to replace the purchaser's responsibility to retain their activation key.

### 7.4 Retention of Activation Key

Purchasers are strongly encouraged to securely store their activation key.

While the author intends to maintain activation services, no guarantee is made that servers, online activation systems, or automated license recovery services will remain available indefinitely.

Retaining a copy of the activation key helps ensure future access to the Software should online services become unavailable.

---

## 8. Data Collection and Privacy

- **Collected Data:** Certain device-specific information required for activation and license verification
- **Purpose:** Exclusively to verify license legitimacy, ensure proper activation, and prevent unauthorized use
- **Storage:** Stored locally on your device or securely transmitted to our servers as part of the activation process
- **Data Sharing:** Collected data will NOT be shared with any third parties under any circumstances
- **Your Rights:** By using the Software, you consent to the collection and use of this data as outlined in this agreement

---

## 9. Refund Policy

**IMPORTANT: No refunds will be issued** once an activation code has been generated and provided to the purchaser.

**Reason:** Activation codes are device-bound and remain valid for offline use without requiring communication with our servers. Once an activation code has been issued, the associated license cannot be remotely revoked or withdrawn.

---

## 10. Warranty and Disclaimer

**WARNING:** The Software is provided **""as is""** without warranty of any kind, either express or implied. The author does not warrant that the Software will meet your requirements or that its operation will be uninterrupted or error-free.

---

## 11. Ownership and Copyright

All title, ownership, and intellectual property rights in and to the Software remain with the Software author.

The Software is protected by copyright laws and international copyright treaties.

---

## 12. Termination

This License is effective until terminated.

Your right to use the Software terminates automatically without notice if you fail to comply with any term of this License. Termination ends the license grant only; it does not imply any remote deactivation of the Software.

---

**Pelnetia File Manager Software License Agreement — Copyright © 2025 MelroRa. All rights reserved.**

By entering your name and clicking 'I Understand and Accept', you confirm you have read and agree to these terms.
";

    // ====================================================
    // URL pages after payment success or cancellation
    // Fixed URLs for this app (no environment override allowed)
    public static string GetSuccessUrl() =>
        "https://vendor.example/success.html";
    /// <summary>
    /// Like GetSuccessUrl, this is an expression-bodied method returning a literal rather than a
    /// const. Callers in other assemblies therefore get whatever literal this build holds at
    /// runtime instead of a value copied in when they were compiled.
    /// </summary>
    public static string GetCancelUrl() =>
        "https://vendor.example/cancelled.html";
}
