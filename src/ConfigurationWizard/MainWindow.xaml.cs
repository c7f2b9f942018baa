/*
 * Hosts one wizard step at a time and drives the Next and Back buttons over the shared wizard view
 * model. Next marks a validation as pending, lets the step choose its check and starts
 * ValidateAsync. When the wizard reports Refreshing back at 0, AfterValidation runs on the UI
 * thread. It applies the step's data and moves on, or it saves and closes after a step with no
 * next one. Back is ignored while a validation is pending, so the shown step cannot change under
 * it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.ConfigurationWizard.Steps;

namespace SOLDERA.NormalizeBI.ConfigurationWizard
{
    /// <summary>Shows the current step; Next validates it in the background, then hands its data on.</summary>
    public partial class MainWindow : Window
    {
        private readonly NormalizeBIWizard wizard = NormalizeBIWizard.GetInstance();
        private UserControl current;
        private bool awaitingValidation;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = wizard;
            Title = Common.GetWizardTitle();
            wizard.PropertyChanged += wizard_PropertyChanged;
            ShowStep(GetInfoFromNorm.GetInstance());
        }

        private void ShowStep(UserControl step)
        {
            current = step;
            stepHost.Content = step;
            txtTitle.Text = ((MyControls)step).Title;
            btnBack.IsEnabled = ((MyControls)step).PreStep != null;
            ((MyControls)step).ReadProperty();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // A click while a validation is pending is dropped.
            if (awaitingValidation) return;
            awaitingValidation = true;
            ((MyControls)current).SetValidateApi();
            new ValidateAsync().Start();
        }

        private void wizard_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any Refreshing notification at 0 counts as the end of the check, but only while a
            // Next is pending.
            if (e.PropertyName == "Refreshing" && wizard.Refreshing == 0 && awaitingValidation)
                Dispatcher.BeginInvoke(new Action(AfterValidation));
        }

        private void AfterValidation()
        {
            awaitingValidation = false;
            MyControls step = (MyControls)current;
            // SetProperty runs only after a passing check. A failed check, or a SetProperty that
            // returns false, keeps the current step shown.
            if (!wizard.ValidateResult || !step.SetProperty()) return;
            if (step.NextStep == null)
            {
                wizard.Save();
                Close();
                return;
            }
            ShowStep(step.NextStep);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            UserControl previous = ((MyControls)current).PreStep;
            if (previous != null && !awaitingValidation) ShowStep(previous);
        }
    }
}
