// Stand-in for RhinoCommon's point picking: the host answers with a click on the view or a typed "x,y".
namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel = 1,
        Point = 5
    }
}

namespace Rhino.Input.Custom
{
    public class GetPoint
    {
        private string _prompt = "Pick a point";
        private System.Drawing.Point _point;

        // The stand-in host has no snapping; the permissions are kept as set.
        private bool _objectSnap = true, _orthoSnap = true;

        // Set by the host: waits for a view pixel (top-left origin), or null when the user cancels.
        internal static Func<string, System.Drawing.Point?>? PointSource { get; set; }

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public void PermitObjectSnap(bool permit) => _objectSnap = permit;

        public void PermitOrthoSnap(bool permit) => _orthoSnap = permit;

        public GetResult Get()
        {
            RhinoApp.WriteLine(_prompt);
            var point = PointSource?.Invoke(_prompt);
            if (point == null) return GetResult.Cancel;
            _point = point.Value;
            return GetResult.Point;
        }

        public System.Drawing.Point Point2d() => _point;
    }
}
