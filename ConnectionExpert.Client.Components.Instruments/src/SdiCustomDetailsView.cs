/*
 * Builds an agent's custom details control through the view factory and translates the control's
 * DataContext into an ICustomUiViewModel, keeping both along with the agent id. If the factory
 * returns null, the view model stays null, and if the factory or translator throws, the exception
 * is swallowed and whichever properties were not yet set stay null.
 */
using System;
using System.Windows.Controls;
using Keysight.ConnectionExpert.Public;
using Dorbelio.ConnectionExpert.CustomUiAgentTranslation;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class SdiCustomDetailsView
    {
        #region CustomModelView

        public SdiCustomDetailsView(ICustomUiViewFactory customViewFactory, ICustomUiAgentTranslator translator, String agentId)
        {
            _agentId = agentId;
            try
            {
                CustomDetailsView = customViewFactory.CreateDetailsCustomView();
                if (CustomDetailsView != null)
                {
                    CustomDetailsViewModel = translator.TranslateUiViewModel(CustomDetailsView.DataContext);
                }
            }
            catch (Exception)
            {
            }
        }

        public UserControl CustomDetailsView { get; private set; }

        private String _agentId;
        public String AgentId { get { return _agentId; } }



        public ICustomUiViewModel CustomDetailsViewModel { get; private set; }

        #endregion

    }
}
