/*
 * Represents a directed link between a source connection point and a destination point, built
 * either from two existing points or from a node and port pair for each end. Both ends are checked
 * for null once in the constructor, cannot be replaced afterwards, and decide AsValue.
 */
namespace ViperEngine
{
  /// <summary>
  /// 配管のようにノードを接続するクラスの基本形
  /// </summary>
  public class ViperConnection
  {
    /// <summary>
    /// 接続元と接続先から、一つの接続名を作成します
    /// </summary>
    public ViperConnection(ViperConnectionPoint src, ViperConnectionPoint dest)
    {
      if (src == null) {
        // Reflection reads the constructor's own parameter list so the exception carries the
        // declared name; index 0 is src and index 1 is dest, so reordering the parameters means
        // updating these indices.
        throw new System.ArgumentNullException(System.Reflection.MethodBase.GetCurrentMethod().GetParameters()[0].Name);
      }
      if (dest == null) {
        throw new System.ArgumentNullException(System.Reflection.MethodBase.GetCurrentMethod().GetParameters()[1].Name);
      }
      this.Source = src;
      this.Destination = dest;
    }

    /// <summary>
    /// 接続元と接続先から、一つの接続名を作成します
    /// </summary>
    public ViperConnection(ViperNode srcNode, ViperPort srcPort, ViperNode destNode, ViperPort destPort) :
      this(new ViperConnectionPoint(srcNode, srcPort),
        new ViperConnectionPoint(destNode, destPort))
    { }

    /// <summary>
    /// 接続元
    /// </summary>
    public ViperConnectionPoint Source { get; private set; }

    /// <summary>
    /// 接続先
    /// </summary>
    public ViperConnectionPoint Destination { get; private set; }

    /// <summary>
    /// 値もここで実体化する
    /// </summary>
    public bool AsValue
    {
      // Source is never null here because the constructor rejects a null src.
      get { return Source.Port.PortType == ViperPortType.OutputValue; }
    }
  }

}
