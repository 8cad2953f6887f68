/*
 * Draws an animated, textured impact glow as a shallow eight-sided cone fanned around a centre
 * point. A static constructor builds one shared unit-size outline and its texture offsets. Each
 * instance scales that outline by Radius, transforms it by a frame built from DirVec and Pos, and
 * writes it into index and vertex streams supplied by the caller. SetRenderStates binds the
 * texture and blending used to draw that geometry, and Update steps the texture frame that the
 * next WriteGeometry call samples.
 */
#region Using Directives

using System;
using System.Drawing;

using SlimDX;
using SlimDX.Direct3D9;
using Armada2526.D3DGraphics;
using Cydato;
using static Armada2526.SlimDX.CustomVertex;

#endregion

namespace Armada2526.Battle.Graphix
{
  class BeamImpact : IVisualEffect
  {
    protected Vector3 _pos;
    protected Vector3 _dirVec;
    protected float _radius;
    bool _finished;
    /// <summary>
    /// Rim vertex count: NumIndices (24) and NumVertices (9) are derived from it and must match
    /// what WriteGeometry writes.
    /// </summary>
    const int numSides = 8;
    TextureElement texElement;
    int frame;
    /// <summary>
    /// Shared by every instance and written only by the static constructor; index 0 is the fan
    /// centre.
    /// </summary>
    static Vector3[] points = new Vector3[numSides + 1];
    static float[,] texOffsets = new float[numSides + 1, 2];

    public BeamImpact(Vector3 pos, Vector3 dir, float radius, TextureElement te)
    {
      Pos = pos;
      DirVec = dir;
      Radius = radius;
      texElement = te;
    }

    static BeamImpact()
    {
      points[0] = Vector3.Zero;
      texOffsets[0, 0] = 0.5f;
      texOffsets[0, 1] = 0.5f;
      
      // Rim points lie on the unit circle at Z 0.25, which lifts the rim off the centre's plane
      // into a shallow cone; for i = 3, ang = π/2 gives point (1, 0, 0.25) and UV (1, 0.5),
      // mapping the circle into the 0..1 texture square.
      for (int i = 1; i <= numSides; i++)
      {
        double ang = 2 * Math.PI * (i - 1) / numSides;
        double sin = Math.Sin(ang);
        double cos = Math.Cos(ang);
        points[i].X = (float)sin;
        points[i].Y = (float)cos;
        points[i].Z = 0.25f;
        texOffsets[i, 0] = (float)(sin * 0.5 + 0.5);
        texOffsets[i, 1] = (float)(cos * 0.5 + 0.5);
      }
    }

    public Vector3 Pos
    {
      get
      {
        return _pos;
      }

      set
      {
        _pos = value;
      }
    }

    public Vector3 DirVec
    {
      get
      {
        return _dirVec;
      }

      set
      {
        _dirVec = value;
      }
    }

    public float Radius
    {
      get
      {
        return _radius;
      }

      protected set
      {
        _radius = value;
      }
    }

    public bool SharesRenderState(IVisualEffect ve)
    {
      // Impacts are batched only when their texture elements share an ElementSet, because
      // SetRenderStates binds that element's texture.
      if (!(ve is BeamImpact))
        return false;

      BeamImpact li = ve as BeamImpact;
      return li.texElement.ElementSet == texElement.ElementSet;
    }

    public System.Type VertexType
    {
      get { return typeof(PositionTextured); }
    }

    public VertexFormat VertexFormat
    {
      get { return PositionTextured.Format; }
    }

    public PrimitiveType PrimitiveType
    {
      get { return PrimitiveType.TriangleList; }
    }

    public int NumIndices
    {
      get { return numSides * 3; }
    }

    public int NumVertices
    {
      get { return numSides + 1; }
    }

    public bool Finished
    {
      get { return _finished; }
      set { _finished = value; }
    }

    public void SetRenderStates(Device dev)
    {
      dev.SetRenderState(RenderState.Lighting, false);
      dev.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg1);
      dev.SetTextureStageState(0, TextureStage.ColorArg1, TextureArgument.Texture);
      dev.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.SelectArg1);
      dev.SetTextureStageState(0, TextureStage.AlphaArg1, TextureArgument.Texture);
      
      // Additive blending with depth writes off lets overlapping glows brighten each other rather
      // than hide each other.
      dev.SetRenderState(RenderState.AlphaBlendEnable, true);
      dev.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
      dev.SetRenderState(RenderState.DestinationBlend, Blend.One);

      dev.SetTexture(0, texElement.Texture.Texture);
      dev.VertexFormat = PositionTextured.Format;

      dev.SetRenderState(RenderState.CullMode, Cull.None);
      dev.SetRenderState(RenderState.ZWriteEnable, false);
                
      dev.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Linear);
      dev.SetSamplerState(0, SamplerState.MinFilter, TextureFilter.Linear);
    }

    public void WriteGeometry(DataStream indexStream, DataStream vertexStream, ushort startIndex)
    {
      ushort centerInd = startIndex;
      ushort currInd = (ushort)(startIndex + 1);
      // Each triangle is centre, rim k, rim k + 1, and the last one wraps back to the first rim
      // vertex; with startIndex 10 the final triangle is (10, 18, 11).
      for (int i = 0; i < numSides; i++)
      {
        indexStream.Write<ushort>(centerInd);
        indexStream.Write<ushort>(currInd++);
        if (i == numSides - 1)
          currInd = (ushort)(startIndex + 1);
        indexStream.Write<ushort>(currInd);
      }

      RectangleF texRect = texElement.GetFrameUVRect(frame);

      // construct a rotation matrix
      Vector3 guideVec = new Vector3(0, 1, 0);
      // Only exact equality is tested; a direction equal to the guide would make the cross product
      // zero.
      if (guideVec == DirVec)
        guideVec = new Vector3(0, 0, 1);

      Vector3 biNorm = Vector3.Cross(guideVec, DirVec);
      Vector3 norm = Vector3.Cross(biNorm, DirVec);
      Matrix mat = SlimDX.Helper.FromVectors(biNorm, norm, DirVec, Pos);
      // Scaling is applied first, so the unit outline is sized to Radius before the frame built
      // from these vectors and Pos moves it.
      mat = Matrix.Scaling(Radius, Radius, Radius) * mat;

      PositionTextured v = new PositionTextured();
      for (int i = 0; i < numSides + 1; i++)
      {
        Vector3 tmp = points[i];
        tmp = Vector3.TransformCoordinate(tmp, mat);
        v.Pos = tmp;
        // Offsets are mapped into the current frame's UV rectangle; with X 0.25 and Width 0.25 the
        // centre's U is 0.375.
        v.Tu = texOffsets[i, 0] * texRect.Width + texRect.X;
        v.Tv = texOffsets[i, 1] * texRect.Height + texRect.Y;
        vertexStream.Write<PositionTextured>(v);
      }
    }

    #region IVisualEffect Members


    public virtual void Update(float time)
    {
      // Cycles frames from 0 to FrameCount - 1 and then wraps to 0; Finished is never set here.
      if (frame == texElement.FrameCount - 1)
      {
        frame = 0;
        return;
      }

      frame++;
    }

    #endregion
  }
}
