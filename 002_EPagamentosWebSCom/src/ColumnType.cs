/*
 * Four named column kinds, held as plain enum values with no behaviour.
 */
namespace EPagamentosWebSCom
{
    public enum ColumnType
    {
        _string,
        colValor,
        colDateTime,
        colDefValues
    }
}
