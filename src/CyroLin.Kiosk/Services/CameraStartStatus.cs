/*
 * Lists the outcomes that a camera start attempt can report.
 */
using CyroLin.Kiosk.Core;

namespace CyroLin.Kiosk.Services;

public enum CameraStartStatus { Started, NoCamera, AccessDenied, InUse, Failed }
