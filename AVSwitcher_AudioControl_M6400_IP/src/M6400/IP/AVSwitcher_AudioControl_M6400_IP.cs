/*
 * Fixes the shared director driver to the M6400 model, which the protocol receives during
 * Initialize.
 */
using Janus.Crestron.AudioControl.DirectorAndCM;

namespace Janus.Crestron.AudioControl.M6400.IP
{
    public class AVSwitcher_AudioControl_M6400_IP : AVSwitcherDirector
    {
        public AVSwitcher_AudioControl_M6400_IP()
        {
            _model = SwitcherDirector.DirectorModels.M6400;
        }
    }
}
