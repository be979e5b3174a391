/*
 * RunFunction routes a feature tag from the control UI to a docker, a panel or a direct action in
 * the host application. It first applies the license gate and the CdrCompatibility safe-mode gate.
 * It then checks, in order, three special-cased tags, the DockerGuids map, the custom function
 * catalog, the FeatureRegistry, and finally a switch of one-shot commands. Panels try their own
 * docker first and fall back to the shared docker identified by CustomDockerGuid. Any exception
 * that escapes ends as a log line rather than reaching the caller.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using System.Drawing.Printing;
using System.Printing;
using System.Management;

namespace Start
{
    public partial class ControlUI : UserControl
    {
        private void RunFunction(string tag)
        {
            try
            {
                // The license check runs before everything else, so an unlicensed call never
                // reaches the compatibility calls below; the block is only logged, with no toast.
                if (!LicenseManager.EnsureLicensed())
                {
                    CuiLog("RunFunction 授权拦截: " + tag);
                    return;
                }
                // Ensure and NoteFeatureExecution sit in empty catches so their failures never
                // stop dispatch, but AllowsFeature below is unguarded and any exception it throws
                // goes to the outer catch.
                try
                {
                    Start.Core.Cdr.CdrCompatibility.Ensure(_app);
                }
                catch
                {
                }
                try
                {
                    Start.Core.Cdr.CdrCompatibility.NoteFeatureExecution(tag);
                }
                catch
                {
                }
                // A blocked tag shows the message from BlockMessage and opens nothing.
                if (!Start.Core.Cdr.CdrCompatibility.AllowsFeature(tag))
                {
                    CuiLog("RunFunction 兼容安全模式拦截: " + tag);
                    ShowToast(Start.Core.Cdr.CdrCompatibility.BlockMessage(tag));
                    return;
                }
                // The docker flag is logged here because the special-case tags below are handled
                // before the DockerGuids lookup is reached.
                CuiLog("RunFunction 执行: " + tag + " docker=" + DockerGuids.ContainsKey(tag));
                if (tag == "quick_fillet")
                {
                    // Because of short-circuit evaluation, TryOpenDocker runs only when the
                    // registration check passes and the tag has a GUID; if any of the three steps
                    // fails, a fresh QuickFilletPanel goes into the shared docker instead.
                    if (HasQuickFilletDockerRegistration() && DockerGuids.TryGetValue(tag, out var quickFilletGuid) && TryOpenDocker(quickFilletGuid))
                    {
                        return;
                    }
                    CustomFunctionHost.ShowPanel(new QuickFilletPanel(_app), _app, CustomDockerGuid);
                    return;
                }
                if (tag == "cnshigh")
                {
                    // 当次已把该泊坞窗以 UI 包装器注册 → 打开独立窗（同进程可靠）。
                    // 当次注册失败（如首次触发自动安装导致对象模型/资源尚未就绪）→ 自动走共享泊坞窗兜底。
                    string cnsGuid = CustomDockerIds.DockerGuidStr("cnshigh");
                    // The dedicated docker is tried only if it was registered at startup; an
                    // exception from TryOpenDocker is reported and treated as false, so the
                    // shared-docker fallback still runs.
                    bool cnsRegistered = FeatureRegistry.WasDockerRegisteredAtStartup("cnshigh");
                    AppGuard.Breadcrumb("cnshigh 点击: 独立窗本次已注册=" + cnsRegistered);
                    if (cnsRegistered)
                    {
                        bool cnsOk = false;
                        try { cnsOk = TryOpenDocker(cnsGuid); } catch (Exception cnsOpenEx) { AppGuard.Report("cnshigh 打开独立泊坞窗", cnsOpenEx); }
                        if (cnsOk) return;
                    }
                    // If the fallback also fails, the error is reported and the exception message
                    // is shown to the user as a toast.
                    try { CustomFunctionHost.ShowPanel(new CNSHighNestPanel(_app), _app, CustomDockerGuid); }
                    catch (Exception cnsShowEx) { AppGuard.Report("cnshigh 共享泊坞窗兜底", cnsShowEx); ShowToast("高级排料面板加载失败：" + cnsShowEx.Message); }
                    return;
                }
                if (tag == "nestfab")
                {
                    // 当次已把该泊坞窗以 UI 包装器注册 → 打开独立窗（同进程可靠）。
                    // 当次注册失败（如首次触发自动安装导致对象模型/资源尚未就绪）→ 自动走共享泊坞窗兜底。
                    string nestGuid = CustomDockerIds.DockerGuidStr("nestfab");
                    bool nestRegistered = FeatureRegistry.WasDockerRegisteredAtStartup("nestfab");
                    AppGuard.Breadcrumb("nestfab 点击: 独立窗本次已注册=" + nestRegistered);
                    // This follows the cnshigh flow, with an extra breadcrumb recording whether
                    // the dedicated docker actually opened.
                    if (nestRegistered)
                    {
                        bool nestOk = false;
                        try { nestOk = TryOpenDocker(nestGuid); } catch (Exception nestOpenEx) { AppGuard.Report("nestfab 打开独立泊坞窗", nestOpenEx); }
                        AppGuard.Breadcrumb("nestfab 独立窗打开结果=" + nestOk);
                        if (nestOk) return;
                    }
                    try { CustomFunctionHost.ShowPanel(new CNSNestPanel(_app), _app, CustomDockerGuid); AppGuard.Breadcrumb("nestfab 已走共享泊坞窗兜底"); }
                    catch (Exception nestShowEx) { AppGuard.Report("nestfab 共享泊坞窗兜底", nestShowEx); ShowToast("超级排料面板加载失败：" + nestShowEx.Message); }
                    return;
                }
                if (DockerGuids.TryGetValue(tag, out var guid))
                {
                    // Tags in DockerGuids use OpenDocker directly, with no fallback panel, unlike
                    // the TryOpenDocker branches.
                    OpenDocker(guid);
                }
                else if (FunctionCatalog.CustomFunctions.TryGetValue(tag, out var functionDefinition))
                {
                    // 先尝试打开该功能专属的已注册泊坞窗。
                    string dockerGuid = CustomDockerIds.DockerGuidStr(tag);
                    // Unlike the feature branch below, this branch skips the startup-registration
                    // check and simply attempts the dedicated docker.
                    if (TryOpenDocker(dockerGuid)) return;
                    CustomFunctionHost.Show(functionDefinition, _app, CustomDockerGuid);
                }
                else if (FeatureRegistry.TryGet(tag, out var feature))
                {
                    // 优先开它自己的独立泊坞窗；当次未注册或打开失败 → 共享泊坞窗兜底。
                    if (string.Equals(tag, "qops_bitmap", StringComparison.OrdinalIgnoreCase)
                        && TryRevealDocker(LegacyQuickOpsDockerGuid))
                    {
                        // For qops_bitmap (matched case-insensitively), a successfully revealed
                        // legacy quick-ops docker takes priority over everything below.
                        return;
                    }
                    string fGuid = CustomDockerIds.DockerGuidStr(tag);
                    bool fRegistered = FeatureRegistry.WasDockerRegisteredAtStartup(tag);
                    // TryOpenDocker is attempted only when the docker was registered at startup.
                    bool fOpened = fRegistered && TryOpenDocker(fGuid);
                    CuiLog("特征分发: " + tag + " 启动已注册=" + fRegistered + " 开了=" + fOpened);
                    if (fOpened) return;
                    // When CreatePanel returns null, no docker is shown; the user gets a toast
                    // naming the feature instead.
                    var functionHostPanel = FeatureRegistry.CreatePanel(tag, _app);
                    if (functionHostPanel != null)
                    {
                        CustomFunctionHost.ShowPanel(functionHostPanel, _app, CustomDockerGuid);
                    }
                    else
                    {
                        ShowToast("功能面板加载失败：" + feature.Name);
                    }
                }
                else
                {
                    // This log fires for every tag that reaches the switch, including the ones it
                    // handles; tags the switch doesn't match do nothing further.
                    CuiLog("RunFunction 未命中任何分发: " + tag);
                    switch (tag)
                    {
                        case "text_split": BtnTextSplit_Click(null, null); break;
                        case "fix_text_stroke":
                            // The slower service calls are wrapped in a spinner, and finally hides
                            // it even when the call throws; the exception then reaches the outer
                            // catch.
                            ShowSpinner();
                            try { ShowToastOrNull(FixTextStrokeService.Run(_app)); }
                            finally { HideSpinner(); }
                            break;
                        case "page_fit": ShowToastOrNull(OutputToolsService.FitPageToSelection(_app)); break;
                        case "paste_from_ai":
                            ShowSpinner();
                            try { ShowToastOrNull(OutputToolsService.PasteFromAI(_app)); }
                            finally { HideSpinner(); }
                            break;
                        case "copy_to_ai":
                            ShowSpinner();
                            try { ShowToastOrNull(OutputToolsService.CopyToAI(_app)); }
                            finally { HideSpinner(); }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first line of the exception message is logged.
                CuiLog("RunFunction 异常 " + tag + ": " + ex.Message.Split('\n')[0]);
            }
        }
    }
}
