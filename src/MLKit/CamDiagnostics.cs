/*
 * Reads each camera's facing, focal lengths and preview output sizes through the Camera2
 * CameraManager and offers them in a dialog, one row per camera and size pair. Tapping a row sets
 * the static SelectedCam and SelectedCamOutputSize, which keep their values until the next choice.
 * The first row sets both to null.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Util;

namespace CalvaTo.MLKit
{
    /// <summary>
    /// Camera diagnostics of the drawer: lists the cameras and their output sizes, and lets the
    /// user pick the camera and size the scanner uses; "Automaattinen" gives the choice back.
    /// </summary>
    public static class CamDiagnostics
    {
        public static string SelectedCam { get; set; }
        public static Size SelectedCamOutputSize { get; set; }

        public class CamInfo
        {
            public string Id { get; set; }
            public bool FacingBack { get; set; }
            public float[] FloatFocalLengths { get; set; }
            public Size[] OutputSizes { get; set; }
        }

        public static List<CamInfo> GetCamInfos(CameraManager manager)
        {
            return manager.GetCameraIdList().Select(id =>
            {
                var characteristics = manager.GetCameraCharacteristics(id);
                // A camera without a stream configuration map gets an empty size array, so it adds
                // no rows to the dialog.
                var map = (StreamConfigurationMap)characteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                // Any facing other than back is labelled as front in the dialog.
                return new CamInfo
                {
                    Id = id,
                    FacingBack = (int)characteristics.Get(CameraCharacteristics.LensFacing) == (int)LensFacing.Back,
                    FloatFocalLengths = (float[])characteristics.Get(CameraCharacteristics.LensInfoAvailableFocalLengths),
                    OutputSizes = map?.GetOutputSizes(Java.Lang.Class.FromType(typeof(SurfaceTexture))) ?? new Size[0]
                };
            }).ToList();
        }

        public static void SelectCamUI()
        {
            var act = Utils.GetActiveActivity();
            var manager = (CameraManager)act.GetSystemService(Context.CameraService);
            // choices and items are filled in step, so the index e.Which of a tapped row picks the
            // matching pair. Index 0 is the automatic row, with a null camera and a null size.
            var choices = new List<(string cam, Size size)> { (null, null) };
            var items = new List<string> { "Automaattinen" };
            foreach (var info in GetCamInfos(manager))
            {
                foreach (var size in info.OutputSizes)
                {
                    choices.Add((info.Id, size));
                    // Each row shows the camera id, its facing, its focal lengths joined by
                    // slashes, and the size as width x height.
                    items.Add($"Kamera {info.Id} ({(info.FacingBack ? "taka" : "etu")}, {string.Join("/", info.FloatFocalLengths)} mm) {size.Width}x{size.Height}");
                }
            }

            new Android.App.AlertDialog.Builder(act)
                .SetTitle("Kameran diagnostiikka")
                .SetItems(items.ToArray(), (s, e) =>
                {
                    // Runs when a row is tapped. The choice is only stored and logged; nothing
                    // here restarts the camera.
                    SelectedCam = choices[e.Which].cam;
                    SelectedCamOutputSize = choices[e.Which].size;
                    Utils.Log(NLog.Level.INFO, $"Kamera valittu: {items[e.Which]}");
                })
                .Show();
        }
    }
}
