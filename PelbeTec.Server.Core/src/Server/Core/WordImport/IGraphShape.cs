namespace PelbeTec.Server.Core.WordImport;

public enum GraphType { Shape }

/// <summary>A drawable figure (OfficeAutoShape) painted through the GDI+-style facade.</summary>
public interface IGraphShape
{
    GraphType Type { get; set; }
    void Draw(Gdi.Graphics g, float centerX, float centerY, Gdi.Axis axis);
}
