/*
 * Answers the framework's PTZ calls with stubs. Each call first invokes the Method extension on
 * the logger, accepts the video device's id as a no-op and throws MIPDriverException for any other
 * device id. Nothing is sent to a device: preset lists are empty and the reported position is
 * fixed.
 */
using System;
using System.Collections.Generic;
using GarvaNia.Util.Extensions;
using Serilog;
using VideoOS.Platform.DriverFramework.Data.Ptz;
using VideoOS.Platform.DriverFramework.Exceptions;

namespace GarvaNia.DriverFramework.Managers {
    public class PtzManager : VideoOS.Platform.DriverFramework.Managers.PtzManager {
        
        private Container Container => base.Container as Container;

        /// <summary>
        /// The constructor only logs, because there is no PTZ state to set up.
        /// </summary>
        public PtzManager(Container container) : base(container) {
            Log.Logger.Method();
        }

        /* Presets */
        public override ICollection<string> GetPresets(string deviceId) {
            Log.Logger.Method();

            // new Guid throws FormatException for a malformed deviceId before the video check
            // runs, while a well-formed id for audio or GPS falls through to the throw.
            if (new Guid(deviceId) == Device.Video.Guid()) {
                // An empty preset list tells the caller that the video device has no presets,
                // rather than failing.
                return new string[] {};
            }

            // Every non-video device id ends here, and the same holds in each method below.
            throw new MIPDriverException("Device does not support PTZ");
        }

        /// <summary>
        /// Activating, adding, updating and deleting presets are all accepted for video and do
        /// nothing, so no preset is ever stored and GetPresets stays empty.
        /// </summary>
        public override void ActivatePreset(string deviceId, string presetId) {
            Log.Logger.Method();
            
            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");
        }

        public override void AddPreset(string deviceId, string presetId) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");
        }

        public override void UpdatePreset(string deviceId, string presetId) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");
        }

        public override void DeletePreset(string deviceId, string presetId) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");
        }


        /* Position */
        public override void MoveStart(string deviceId, PtzMoveStartData ptzargs) {
            // Move calls are no-ops for video: the camera never moves, which matches the fixed
            // position that GetAbsolutePosition reports.
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");
        }

        /// <summary>
        /// Stopping is accepted even without a prior MoveStart, since no move is ever in progress.
        /// </summary>
        public override void MoveStop(string deviceId) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");   
        }
        
        /// <summary>
        /// The absolute target in ptzargs is ignored.
        /// </summary>
        public override void MoveAbsolute(string deviceId, PtzMoveAbsoluteData ptzargs) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");
        }

        /// <summary>
        /// direction is not parsed, so any string is accepted for video.
        /// </summary>
        public override void MoveRelative(string deviceId, string direction) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");
        }

        public override void MoveHome(string deviceId) {
            Log.Logger.Method();
            
            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");
        }

        /// <summary>
        /// The rectangle and centre data are ignored as well.
        /// </summary>
        public override void CenterAndZoomToRectangle(string deviceId, PtzRectangleData data) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }
            
            throw new MIPDriverException("Device does not support PTZ");
        }

        public override void CenterOnPositionInView(string deviceId, PtzCenterData data) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }

            throw new MIPDriverException("Device does not support PTZ");
        }

        public override PtzGetAbsoluteData GetAbsolutePosition(string deviceId) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                // Pan 0.5 and tilt 0.6 are returned on every call, regardless of earlier move
                // requests.
                return new PtzGetAbsoluteData {
                    Pan = 0.5,
                    Tilt = 0.6,
                    Zoom = 1.0 /* Needs to be atleast 1, otherwise Smart Client will break and infinitely loop
                                  setting ptz position. This is poor, it'd be ideal for MAX and MIN zoom to be
                                  defined better. Until they are we will hack in 1 as the minimum zoom. */
                };
            }

            throw new MIPDriverException("Device does not support PTZ");
        }

        /// <summary>
        /// Lens commands are accepted and dropped for video, and rejected for every other device
        /// like the rest.
        /// </summary>
        public override void LensCommand(string deviceId, string command) {
            Log.Logger.Method();

            if (new Guid(deviceId) == Device.Video.Guid()) {
                return;
            }
            
            throw new MIPDriverException("Device does not support PTZ");
        }
    }
}
