using System.Drawing;
using Nucleus.Coop.Services.Setup;
using Rect = Nucleus.Bridge.Contracts.Rect;

namespace Nucleus.Coop.Services.Runtime
{
    /// <summary>The running session's view of the setup's geometry.</summary>
    internal static class RectExtensions
    {
        public static Rect ToRect(this Rectangle rectangle) => SnapshotMath.ToRect(rectangle);
    }
}
