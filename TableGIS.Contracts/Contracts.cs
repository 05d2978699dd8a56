namespace TableGIS.Contracts
{
    /// <summary>A feature that the add-in loads from a downloaded DLL and runs on a ribbon click.</summary>
    public interface ITableGISFeature
    {
        void Execute(IFeatureHost host);
    }

    /// <summary>What the add-in hands a feature: the Excel application, a status line and named services.</summary>
    public interface IFeatureHost
    {
        object App { get; }
        void Toast(string msg);
        object GetService(string name);
    }
}
