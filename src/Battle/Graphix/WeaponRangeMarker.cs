/*
 * Draws translucent range indicators for a platform's weapon: two edge lines, a filled fan over
 * the firing arc, or a four-armed cross of range length. The shared base copies the weapon's local
 * position, normalized direction, range and arc at construction. Each WriteGeometry call converts
 * these to world space through the platform's current ToWorldMatrix, so the markers follow the
 * platform. All three marker types colour their vertices by attack type (air-only red, ground-only
 * blue, neither white, both yellow), draw with vertex colour only and additive blending, and never
 * report themselves finished.
 */
#region Using Directives

using System;

using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.D3DGraphics;
using Cydato;
using static Armada2526.SlimDX.CustomVertex;

#endregion

namespace Armada2526.Battle.Graphix
{
  abstract class WeaponRangeMarkerBase
  {
    public MilitaryObject Platform;
    protected Vector3 startPos;
    protected Vector3 normal;
    protected float length;
    protected float angle;
    protected UI.BattleViewer battleViewer;

    public WeaponRangeMarkerBase(Weapon wp, UI.BattleViewer bv)
    {
      Platform = wp.Platform;
      startPos = wp.Pos;
      normal = wp.Dir;
      normal.Normalize();
      length = wp.Range;
      // ArcOfFire is used as a half-angle in radians: the edges are placed at plus and minus this
      // angle from the weapon direction.
      angle = wp.ArcOfFire;
      battleViewer = bv;
    }

    protected void BaseSetRenderStates(Device dev)
    {
      // Colour and alpha come only from the diffuse vertex colour; no texture is sampled.
      dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg2);
      dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.SelectArg2);
      dev.SetTextureStageState(0, TextureStage.AlphaArg2, TextureArgument.Diffuse);
      dev.SetTextureStageState(0, TextureStage.ColorArg2, TextureArgument.Diffuse);
      dev.SetRenderState(RenderState.AlphaBlendEnable, true);
      dev.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
      dev.SetRenderState(RenderState.DestinationBlend, Blend.One);
      dev.SetRenderState(RenderState.CullMode, Cull.None);
      dev.SetRenderState(RenderState.Lighting, false);
      dev.SetRenderState(RenderState.SpecularEnable, false);
      // Depth is tested but not written, so solid geometry hides the markers while the markers do
      // not hide each other.
      dev.SetRenderState(RenderState.ZEnable, true);
      dev.SetRenderState(RenderState.ZWriteEnable, false);
    }
  }

  class WeaponRangeLineSet : WeaponRangeMarkerBase, IVisualEffect
  {
    /// <summary>
    /// Color4 takes alpha first. The centre colour is dimmer than the wing colour, so each line
    /// fades toward the weapon.
    /// </summary>
    int centerColor, wingColor;

    public WeaponRangeLineSet(Weapon wp, UI.BattleViewer bv) : base(wp, bv)
    {
      // Air-only is checked first; a weapon with both attack values above zero falls through to
      // the final yellow branch.
      if (wp.AirAttack > 0 && wp.GroundAttack == 0)
      {
        centerColor = (new Color4(0.3f, 1, 0, 0)).ToArgb();
        wingColor = (new Color4(0.7f, 1, 0, 0)).ToArgb();
      }
      else if (wp.GroundAttack > 0 && wp.AirAttack == 0)
      {
        centerColor = (new Color4(0.3f, 0, 0, 1)).ToArgb();
        wingColor = (new Color4(0.6f, 0, 0, 1)).ToArgb();
      }
      else if (wp.GroundAttack == 0 && wp.AirAttack == 0)
      {
        centerColor = (new Color4(0.3f, 1, 1, 1)).ToArgb();
        wingColor = (new Color4(0.6f, 1, 1, 1)).ToArgb();
      }
      else
      {
        centerColor = (new Color4(0.3f, 1, 1, 0)).ToArgb();
        wingColor = (new Color4(0.6f, 1, 1, 0)).ToArgb();
      }
    }

    #region IVisualEffect Members

    /// <summary>
    /// Batches by type alone, since these markers bind no texture and all set the same states.
    /// </summary>
    public bool SharesRenderState(IVisualEffect ve)
    {
      if (ve is WeaponRangeLineSet)
        return true;

      return false;
    }

    public Type VertexType
    {
      get { return typeof(PositionColored); }
    }

    public VertexFormat VertexFormat
    {
      get { return PositionColored.Format; }
    }

    public PrimitiveType PrimitiveType
    {
      get { return PrimitiveType.LineList; }
    }

    /// <summary>
    /// Two lines share the weapon vertex: indices (0, 1) and (0, 2) relative to startIndex.
    /// </summary>
    public int NumIndices
    {
      get { return 4; }
    }

    public int NumVertices
    {
      get { return 3; }
    }

    public bool Finished
    {
      get { return false; }
    }

    public void SetRenderStates(Device dev)
    {
      BaseSetRenderStates(dev);
      dev.VertexFormat = VertexFormat;
    }

    public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
    {
      indexStream.Write<ushort>(startIndex);
      indexStream.Write<ushort>((ushort)(startIndex + 1));
      indexStream.Write<ushort>(startIndex);
      indexStream.Write<ushort>((ushort)(startIndex + 2));
      
      Vector3 pnt = startPos;
      // TransformCoordinate applies the platform's translation to the point, while TransformNormal
      // applies only its rotation and scale to the direction, so dir stays relative to pnt.
      pnt = Vector3.TransformCoordinate(pnt, Platform.ToWorldMatrix);
      Vector3 dir = Vector3.TransformNormal(normal, Platform.ToWorldMatrix);
      Vector3 pos2 = pnt + dir * length;
      PositionColored v = new PositionColored(pnt, centerColor);
      vertexStream.Write<PositionColored>(v);

      // perp is perpendicular to both the platform's up direction and dir, so the edges spread
      // sideways from the firing line.
      Vector3 perp = Vector3.Cross(Platform.UpDir3, dir);
      perp.Normalize();
      // Each edge point lies at range distance from the weapon: with length 100 and angle π/6,
      // nPart is 86.6 and part is 50.
      float part = (float)(length * Math.Sin(angle));
      float nPart = (float)(length * Math.Cos(angle));
      pos2 = pnt + dir * nPart + perp * part;
      v.Pos = pos2;
      v.Color = wingColor;
      vertexStream.Write<PositionColored>(v);

      pos2 = pnt + dir * nPart - perp * part;
      v.Pos = pos2;
      vertexStream.Write<PositionColored>(v);
    }

    /// <summary>
    /// These markers are static, so nothing changes per frame.
    /// </summary>
    public void Update(float time)
    {
      
    }

    #endregion
  }

  class WeaponRangeFan : WeaponRangeMarkerBase, IVisualEffect
  {
    int color;
    int numSegs;
    /// <summary>
    /// The fan uses a single colour with alpha 0.2 on every vertex.
    /// </summary>
    public WeaponRangeFan(Weapon wp, UI.BattleViewer bv)
      : base(wp, bv)
    {
      // One segment per 50 units of the arc's half-width, floored, with a minimum of 2. Length 400
      // and angle π/4 give 282.8 / 50, which becomes 5 segments, so 15 indices and 7 vertices.
      numSegs = (int)(length * Math.Sin(angle) / 50);
      if (numSegs < 2)
      {
        numSegs = 2;
      }

      if (wp.AirAttack > 0 && wp.GroundAttack == 0)
      {
        color = (new Color4(0.2f, 1, 0, 0)).ToArgb();
      }
      else if (wp.GroundAttack > 0 && wp.AirAttack == 0)
      {
        color = (new Color4(0.2f, 0, 0, 1)).ToArgb();
      }
      else if (wp.GroundAttack == 0 && wp.AirAttack == 0)
      {
        color = (new Color4(0.2f, 1, 1, 1)).ToArgb();
      }
      else
      {
        color = (new Color4(0.2f, 1, 1, 0)).ToArgb();
      }
    }

    #region IVisualEffect Members

    public bool SharesRenderState(IVisualEffect ve)
    {
      if (ve is WeaponRangeFan)
        return true;

      return false;
    }

    public Type VertexType
    {
      get { return typeof(PositionColored); }
    }

    public VertexFormat VertexFormat
    {
      get { return PositionColored.Format; }
    }

    public PrimitiveType PrimitiveType
    {
      get { return PrimitiveType.TriangleList; }
    }

    public int NumIndices
    {
      get { return this.numSegs * 3; }
    }

    public int NumVertices
    {
      get { return this.numSegs + 2; }
    }

    public bool Finished
    {
      get { return false; }
    }

    public void SetRenderStates(Device dev)
    {
      BaseSetRenderStates(dev);
      dev.VertexFormat = VertexFormat;
    }

    public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
    {
      // Triangle k joins the weapon vertex to rim vertices k and k + 1, with rim vertices numbered
      // from startIndex + 1.
      for (int ind = 0; ind < numSegs; ind++)
      {
        indexStream.Write<ushort>(startIndex);
        indexStream.Write<ushort>((ushort)(startIndex + 1 + ind));
        indexStream.Write<ushort>((ushort)(startIndex + 2 + ind));
      }

      Vector3 pnt = startPos;
      pnt = Vector3.TransformCoordinate(pnt, Platform.ToWorldMatrix);
      Vector3 dir = Vector3.TransformNormal(normal, Platform.ToWorldMatrix);
      Vector3 pos2 = pnt + dir * length;
      PositionColored v = new PositionColored(pnt, color);
      vertexStream.Write<PositionColored>(v);

      Vector3 perp = Vector3.Cross(Platform.UpDir3, dir);
      perp.Normalize();
      // numSegs + 1 rim points sweep evenly from -angle to +angle, each at range distance; with 5
      // segments and angle π/4 the step is π/10.
      for (int ind = 0; ind <= numSegs; ind++)
      {
        float segAngle = -angle + (2 * angle * ind / numSegs);
        float part = (float)(length * Math.Sin(segAngle));
        float nPart = (float)(length * Math.Cos(segAngle));
        pos2 = pnt + dir * nPart + perp * part;
        v.Pos = pos2;
        v.Color = color;
        vertexStream.Write<PositionColored>(v);
      }
    }

    public void Update(float time)
    {

    }

    #endregion
  }
  /// <summary>
  /// A cross-shaped marker whose arms follow the platform's own heading rather than the weapon
  /// direction, ignoring the arc of fire.
  /// </summary>
  class WeaponRangeLRLineSet : WeaponRangeMarkerBase, IVisualEffect
  {
    int color;
    

    public WeaponRangeLRLineSet(Weapon wp, UI.BattleViewer bv)
      : base(wp, bv)
    {
      if (wp.AirAttack > 0 && wp.GroundAttack == 0)
      {
        color = (new Color4(0.2f, 1, 0, 0)).ToArgb();
      }
      else if (wp.GroundAttack > 0 && wp.AirAttack == 0)
      {
        color = (new Color4(0.2f, 0, 0, 1)).ToArgb();
      }
      else if (wp.GroundAttack == 0 && wp.AirAttack == 0)
      {
        color = (new Color4(0.2f, 1, 1, 1)).ToArgb();
      }
      else
      {
        color = (new Color4(0.2f, 1, 1, 0)).ToArgb();
      }
    }

    #region IVisualEffect Members

    public bool SharesRenderState(IVisualEffect ve)
    {
      if (ve is WeaponRangeLRLineSet)
        return true;

      return false;
    }

    public Type VertexType
    {
      get { return typeof(PositionColored); }
    }

    public VertexFormat VertexFormat
    {
      get { return PositionColored.Format; }
    }

    public PrimitiveType PrimitiveType
    {
      get { return PrimitiveType.LineList; }
    }

    public int NumIndices
    {
      get { return 8; }
    }

    public int NumVertices
    {
      get { return 5; }
    }

    public bool Finished
    {
      get { return false; }
    }

    public void SetRenderStates(Device dev)
    {
      BaseSetRenderStates(dev);
      dev.VertexFormat = VertexFormat;
    }

    public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
    {
      // Four lines, each running from the weapon vertex to one arm end at startIndex + 1 through
      // startIndex + 4.
      indexStream.Write<ushort>(startIndex);
      indexStream.Write<ushort>((ushort)(startIndex + 1));

      indexStream.Write<ushort>(startIndex);
      indexStream.Write<ushort>((ushort)(startIndex + 2));

      indexStream.Write<ushort>(startIndex);
      indexStream.Write<ushort>((ushort)(startIndex + 3));

      indexStream.Write<ushort>(startIndex);
      indexStream.Write<ushort>((ushort)(startIndex + 4));

      Vector3 pnt = startPos;
      pnt = Vector3.TransformCoordinate(pnt, Platform.ToWorldMatrix);
      
      PositionColored v = new PositionColored(pnt, color);
      vertexStream.Write<PositionColored>(v);

      // The forward and back arms run along Platform.Dir3; the next pair runs along the side
      // vector given by Platform.UpDir3 × Dir3.
      Vector3 dir = Platform.Dir3;
      dir.Normalize();
      Vector3 pos2 = pnt + dir * length;
      v.Pos = pos2;
      vertexStream.Write<PositionColored>(v);

      pos2 = pnt - dir * length;
      v.Pos = pos2;
      vertexStream.Write<PositionColored>(v);

      dir = Vector3.Cross(Platform.UpDir3, dir);
      dir.Normalize();
      pos2 = pnt + dir * length;
      v.Pos = pos2;
      vertexStream.Write<PositionColored>(v);

      pos2 = pnt - dir * length;
      v.Pos = pos2;
      vertexStream.Write<PositionColored>(v);
    }

    public void Update(float time)
    {

    }

    #endregion
  }
}
