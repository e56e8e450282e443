/*
 * Runs the program as a single instance: a named mutex turns away repeat launches, and startup
 * errors are shown in a message box.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows;

namespace Privenex {
internal class App {
  [STAThread]
  static void Main() {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    // 说明：仅允许一个实例运行。
    bool first;
    using (var guard = new Mutex(true, @"Local\PRIVENEX-audio-Downloader-1", out first)) {
      if (!first) {
        MessageBox.Show("PRIVENEX Audio 已在运行，请切换到已打开的窗口。", "PRIVENEX Audio");
        return;
      }
      try {
        // Library.Load runs inside the try, so its failures are reported the same way.
        new Application().Run(new MainWindow(Library.Load()));
      } catch (Exception ex) {
        MessageBox.Show("无法启动 PRIVENEX Audio。\n" + ex.GetBaseException().Message, "PRIVENEX Audio");
      }
    }
  }
}}
