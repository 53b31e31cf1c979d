using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>Maps an element to its client representation; registered by element type name.</summary>
    public interface IModelMapper
    {
        IMetaDictionary Map(ModelElement model, MergeActions action);
    }
}
