/*
 * Passes the geodetic position just set as the tangent-plane origin to event handlers.
 */
using System;

namespace Mivatix.Crs
{
    public class TangentPlaneEventArgs : EventArgs
    {
        public readonly Geodetic reference;
        public TangentPlaneEventArgs(Geodetic reference)
        {
            this.reference = reference;
        }
    }
}
