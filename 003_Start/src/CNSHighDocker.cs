namespace Start;

/// <summary>
/// 高级排料 docker。
/// [Hidden=true]：已停用，不进入工具条/泊坞窗。
/// </summary>
[StartFeature("cnshigh", "高级排料", "行业专精", typeof(CNSHighNestPanel), Hidden = true, Desc = "已停用：保留代码仅作回归参考，不再进入工具条/泊坞窗")]
public sealed class CNSHighDocker(object app) : FeatureDockerBase(app, "cnshigh") { }
