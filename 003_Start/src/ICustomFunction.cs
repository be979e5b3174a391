namespace Start
{
    /// <summary>二开定制功能：custom/*.dll 中实现此接口的类会被加载到「功能定制」分类。</summary>
    public interface ICustomFunction
    {
        string Id { get; }
        string Name { get; }
        string IconName { get; }
        object CreateUI(object app);
    }

    /// <summary>面板隐藏一段时间后释放重资源（预览图、缓存等）。</summary>
    public interface IStartResourceCleanup
    {
        void ReleaseHeavyResources();
    }
}
