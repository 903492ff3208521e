namespace VelraNor.NodeService.Core;

/// <summary>
/// Messages are plain strings; nothing carries a level or category.
/// </summary>
public interface ILog
{
    void Write(string message);
}
