namespace DRAROTRO.HumanResources.SS2020.Helpers.Enums
{
    /// <summary>
    /// Product line of the ERP that the engine was initialised for.
    /// </summary>
    public enum LinhaProdutos
    {
        lpNormal,
        lpPublic
    }
}
