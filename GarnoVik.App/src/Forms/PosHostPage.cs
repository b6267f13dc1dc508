/*
 * Hosts a PosPage that fills the whole page and controls when orders start. The first show starts
 * a new order, and later shows only forward OnShowPage, so the current order stays. The back
 * action also starts a new order instead of leaving the page.
 */
using System;
using System.Windows.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms {

    public sealed class PosHostPage : PageBase {
        private readonly PosPage _pos;
        private bool _started;

        public PosHostPage(AppHost host, ApiClient api, Session session)
            : base(host, api, session) {
            _pos = new PosPage(host, api, session, true);
            _pos.Dock = DockStyle.Fill;
            _pos.OnBack = () => _pos.StartNewOrder();
            Controls.Add(_pos);
        }

        public override void OnShowPage() {
            if (!_started) {
                _started = true;
                _pos.StartNewOrder();
            } else {
                _pos.OnShowPage();
            }
        }

        public override void OnShownPage() {
            _pos.OnShownPage();
        }

        public void SetShiftNav(Action go) {
            _pos.SetShiftNav(go);
        }
    }
}
