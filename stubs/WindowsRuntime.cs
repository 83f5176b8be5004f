// Stand-in: namespaces of the Windows Runtime that OverlayForm.calibration.cs names with `using` and whose
// types nothing calls here (screen capture, DirectX, imaging, streams, WinRT interop).
namespace Windows.Graphics.Capture { }
namespace Windows.Graphics.DirectX { }
namespace Windows.Graphics.Imaging { }
namespace Windows.Storage.Streams { }
namespace WinRT { }
