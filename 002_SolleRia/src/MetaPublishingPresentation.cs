/*
 * Returns one status line from three flags, checked in order, so the first unmet step (Page
 * verification, publishing permission, enabled tools) decides the message.
 */
namespace SolleRia {
/// <summary>Presents Graph permission state without implying another write operation.</summary>
public static class MetaPublishingPresentation {
    public static string Status(bool identityVerified, bool publishingAuthorized, bool publishingToolsEnabled) {
        if (!identityVerified) return "Select and verify a Page before enabling publishing.";
        if (!publishingAuthorized) return "Read access connected · publishing permission not enabled.";
        if (!publishingToolsEnabled) return "Publishing permission verified.";
        return "Publishing permission verified · publishing tools available.";
    }
}
}
