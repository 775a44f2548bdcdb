/*
 * Registers a Windows service for install, running under LocalSystem with automatic start and one
 * service dependency. After installation it starts the service and waits for it to run.
 * RunInstaller(true) lets install tooling find and run this class.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using System.ComponentModel;
using System.Resources;
using System.Configuration.Install;
using System.Security;

[RunInstaller(true)]
public sealed class ServiceHostInstaller : Installer
{
    /// <summary>
    /// Public Constructor for ServiceHostInstaller.
    /// </summary>
    public ServiceHostInstaller()
    {
        this.processInstaller = new ServiceProcessInstaller();
        // LocalSystem needs no credentials, so the username and password are left null.
        this.processInstaller.Account = ServiceAccount.LocalSystem;
        this.processInstaller.Password = null;
        this.processInstaller.Username = null;
        this.serviceInstaller = new ServiceInstaller();
        // 注意 service name是大小写敏感的
        this.serviceInstaller.AfterInstall += new InstallEventHandler(this.OnAfterInstall);
        this.serviceInstaller.StartType = ServiceStartMode.Automatic;
        this.serviceInstaller.ServiceName = ServiceSettings.ServiceName;
        this.serviceInstaller.Description = ServiceSettings.ServiceDescription;
        // Windows starts this dependency before starting this service.
        this.serviceInstaller.ServicesDependedOn = new string[1] { StringTable.Get(779165573) };
        this.Installers.AddRange(new Installer[2] { this.processInstaller, this.serviceInstaller });
    }
    private void OnAfterInstall(object sender, InstallEventArgs e) //安装成功之后事件
    {
        this.serviceController = new ServiceController(ServiceSettings.ServiceName);
        try
        {
            this.serviceController.Start();
            // Throws a timeout exception if the service is not Running within one minute; the
            // finally block still closes the controller.
            this.serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1.0));
        }
        finally
        {
            this.serviceController.Close();
        }
    }
    private ServiceProcessInstaller processInstaller;
    private ServiceInstaller serviceInstaller;
    /// <summary>
    /// Only used inside OnAfterInstall.
    /// </summary>
    private ServiceController serviceController;
}
