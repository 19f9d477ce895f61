/*
 * Parameterless callback shapes for new data being ready and for a dropped connection.
 */
namespace ValvaLix
{
    public delegate void DataReadyDelegate();
    public delegate void DroppedConnectionDelegate();
}
