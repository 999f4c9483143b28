// Stand-in for the Windows Runtime namespaces the app's files name in using directives but whose
// types no code calls (the OS OCR, imaging, capture, speech, credential and crypto engines are
// not rebuilt). A namespace exists only with a type in it, so each holds one of its types, empty.
// WinRT.Interop is the C#/WinRT interop namespace, named by MainWindow.InstagramReplacementReview.cs.

namespace Windows.ApplicationModel.DataTransfer { public sealed class DataPackage { } }
namespace Windows.Devices.Enumeration { public sealed class DeviceInformation { DeviceInformation() { } } }
namespace Windows.Globalization { public sealed class Language { Language() { } } }
namespace Windows.Media.Capture.Frames { public sealed class MediaFrameSourceGroup { MediaFrameSourceGroup() { } } }
namespace Windows.Media.Control { public sealed class GlobalSystemMediaTransportControlsSessionManager { GlobalSystemMediaTransportControlsSessionManager() { } } }
namespace Windows.Media.Core { public sealed class MediaSource { MediaSource() { } } }
namespace Windows.Media.Ocr { public sealed class OcrEngine { OcrEngine() { } } }
namespace Windows.Media.SpeechRecognition { public sealed class SpeechRecognizer { SpeechRecognizer() { } } }
namespace Windows.Security.Cryptography.Core { public sealed class HashAlgorithmProvider { HashAlgorithmProvider() { } } }
namespace Windows.System.UserProfile { public static class GlobalizationPreferences { } }
namespace WinRT.Interop { public static class InitializeWithWindow { } }

// Named in aliases only (MainWindow.FacebookPlannerSample.cs, MainWindow.SupporterCommentsPage.cs).
namespace Windows.Graphics.Imaging
{
    public sealed class BitmapEncoder { BitmapEncoder() { } }
    public sealed class BitmapTransform { BitmapTransform() { } }
}

namespace Windows.Security.Credentials.UI
{
    public static class UserConsentVerifier { }
    public enum UserConsentVerifierAvailability { }
}
