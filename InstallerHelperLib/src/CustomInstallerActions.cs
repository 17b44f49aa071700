/*
 * Stops a Windows service before install and uninstall, and starts it again once an install
 * commits, using the service name from a shared config. RunInstaller(true) marks the class to be
 * run by the install tooling, and the constructor wires four install events to private handlers.
 * Stopping waits up to 30 seconds for the service to stop; starting does not wait.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Windows;

namespace InstallerHelperLib
{
  [RunInstaller(true)]
  public class CustomInstallerActions : Installer
  {
    private IContainer components = null;
    /// <summary>
    /// No handler runs without this call, because it subscribes them to the events.
    /// </summary>
    public CustomInstallerActions() { InitializeComponent(); }
    private void CustomInstallerActions_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e) { StopService(); }

    private void StopService()
    {
      // Every failure is ignored, including a service that is not installed yet or already
      // stopped, so stopping never blocks install or uninstall.
      try
      {
        using (var service = new System.ServiceProcess.ServiceController(ADReportingLib.Config.GlobalConfig.ServiceNameShort))
        {
          service.Stop();
          // If the service has not stopped after 30 seconds, this throws, the empty catch swallows
          // it, and the install continues.
          service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
      }
      catch (Exception) { }
    }
    /// <summary>
    /// A start failure is shown to the user, not thrown.
    /// </summary>
    private void StartService()
    {
      try
      {
        using (var service = new System.ServiceProcess.ServiceController(ADReportingLib.Config.GlobalConfig.ServiceNameShort))
        {
          // Start returns without waiting for the Running status, so a later startup failure is
          // not reported here.
          service.Start();
        }
      }
      catch (Exception e) { MessageBox.Show("Service '" + ADReportingLib.Config.GlobalConfig.ServiceNameShort + "' could not be started after service install. " + e.Message); }
    }
    private void CustomInstallerActions_BeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
    {
      StopService();
    }

    private void CustomInstallerActions_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
    {

    }
    /// <summary>
    /// Runs only once the install has committed, so a rolled-back install never starts the service.
    /// </summary>
    private void CustomInstallerActions_Committed(object sender, System.Configuration.Install.InstallEventArgs e)
    {
      StartService();
    }
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    private void InitializeComponent()
    {
      this.Committed += new System.Configuration.Install.InstallEventHandler(this.CustomInstallerActions_Committed);
      this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.CustomInstallerActions_AfterInstall);
      this.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.CustomInstallerActions_BeforeInstall);
      this.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.CustomInstallerActions_BeforeUninstall);

    }
    #endregion
  }
}
