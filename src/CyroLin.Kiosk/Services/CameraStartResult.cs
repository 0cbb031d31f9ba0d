namespace CyroLin.Kiosk.Services;

/// <summary>カメラ起動の結果。</summary>
/// <param name="Status">起動結果の種類。</param>
/// <param name="CameraName">見つけたカメラのデバイス名。</param>
/// <param name="Detail">起動失敗時の理由。</param>
public sealed record CameraStartResult(CameraStartStatus Status, string? CameraName = null, string? Detail = null)
{
    /// <summary>スタッフ向けに表示する案内文。</summary>
    public string StaffHint => Status switch
    {
        CameraStartStatus.NoCamera => "No camera found. Connect a USB camera or use a laptop with a built-in camera.",
        CameraStartStatus.AccessDenied => "Windows blocks the camera for this app. Open Settings › Privacy & security › Camera and switch on \"Camera access\" and \"Let desktop apps access your camera\" (staff panel › Camera settings).",
        CameraStartStatus.InUse => "The camera is used by another app (Teams, Zoom, Camera…). Close that app and try again.",
        CameraStartStatus.Failed => $"The camera could not start: {Detail}",
        _ => "",
    };
}
