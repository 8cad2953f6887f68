using System;
using System.Collections.Generic;
using System.Drawing;
using SlimDX;
using SlimDX.Direct3D9;
using Cydato;
using Armada2526.SlimDX;
using Armada2526.Battle;

namespace Armada2526.D3DGraphics
{
	/// <summary>
	/// Base class for particle system emitters. An emitter describes a group of particles that are
	/// contained within a sphere of space and behave in a similar manner (usually governed by
	/// an EmitterDescriptor). The different emitter classes manage the actual geometry created
	/// by each particle.
	/// </summary>
	internal abstract class ParticleEmitter : IDisposable
	{
		public const int gravityStrength = 10;
		protected bool disposed = false;

		#region Particle Properties
		public abstract int VertexSize { get; }
		public abstract VertexFormat VertexFormat { get; }
		#endregion Particle Properties

		private Vector3 _pos;
		private float carriedTime = 0.0f;			// used to aggregate small timer inaccuracies - time may need to be carried between emissions until whole particles can be emitted
		private int maxParticles;					// max particles that can be emitted by this emitter
		#region Protected Fields
		protected BufRef vb;
		protected List<Particle> particles = null;	// all particle structures, both alive and dead
		protected Stack<ushort> freeList = null;	// holds the indexes of the particles that have died
		protected float totalMove;					// aggregate movement of this emitter so far
		#endregion Protected Fields

		/// <summary>
		/// Render all the particles in this emitter.
		/// </summary>
		public abstract void Render(Camera c);

		/// <summary>
		/// Sets the necessary render state required before calling Render.
		/// </summary>
		public abstract void SetRenderState();
		/// <summary>
		/// Restores the render states set by SetRenderState.
		/// </summary>
		public abstract void RestoreRenderState();

		/// <summary>
		/// Creates the correct type of particle for this emitter.
		/// </summary>
		protected abstract Particle GetNewParticle();
		/// <summary>
		/// Init the particle to the correct state for this emitter.
		/// </summary>
		protected abstract void InitParticle(Particle p);

		/// <summary>
		/// Create an emitter with the given descriptor (and other params).
		/// </summary>
		public ParticleEmitter(EmitterDescriptor eDescr, Vector3 pos, Vector3 dir)
		{
			_pos = pos;
			Dir = dir;
			Up = new Vector3(0.0f, 1.0f, 0.0f);

			this.Descriptor = eDescr;
			this.Duration = eDescr.GetDuration();
			// calculate the max particles this emitter could have concurrently
			float avgEmitRate = ( eDescr.EmissionRateMin + 2 * eDescr.EmissionRateMax ) / 3;
			float avgLifeTime = ( eDescr.LifespanMin + 2 * eDescr.LifespanMax ) / 3;
			// Weighted towards the maximum so the buffer is rarely too small, e.g. rates 10..40
			// and lifespans 1..4 give (10+80)/3 = 30 per second times (1+8)/3 = 3 seconds, so 90
			// particles.
			maxParticles = (int)( avgEmitRate * avgLifeTime );
			if ( eDescr.MaxParticles > 0 && maxParticles > eDescr.MaxParticles )
			{
				maxParticles = eDescr.MaxParticles;
			}
			// Particle indexes are kept in a Stack<ushort>, so the count must fit in a ushort.
			if ( maxParticles > ushort.MaxValue )
			{
				maxParticles = ushort.MaxValue;
			}
			// Capacity only; particles are added one by one as they are first emitted.
			particles = new List<Particle>( maxParticles );
			freeList = new Stack<ushort>( 100 );

			// The vertex buffer is sized here from maxParticles, VertexSize and VertexFormat, so
			// these abstract members are read before any subclass constructor runs and must not
			// depend on subclass fields.
			vb = new BufRef( this );
			Armada.imageManager.RegisterBuffer( vb );

			if ( eDescr.TextureName != null )
			{
				Texture = Battle.Battle.ImageManager.LoadTexture( eDescr.TextureName );
			}
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		~ParticleEmitter()
		{
			Dispose( false );
		}

		protected virtual void Dispose( bool disposing )
		{
			// Dispose may be called more than once, or by the finalizer after an explicit call;
			// the texture count and buffer are released only on the first call.
			if ( disposed )
			{
				return;
			}
			if ( this.Texture != null )
			{
				this.Texture.DecRefCount();
			}
			if ( vb != null )
			{
				Armada.imageManager.ReleaseBuffer( vb );
			}
			disposed = true;
		}

		public Vector3 Pos
		{
			get
			{
				return _pos;
			}
			set
			{
				// Every move adds its length to totalMove, which is never reduced, so the bounding
				// sphere keeps growing by the whole path travelled.
				float dist = (value - _pos).Length();
				totalMove += dist;
				_pos = value;
			}
		}
		public Vector3 Dir { get; set; }
		public Vector3 Up { get; set; }
		public float Time { get; private set; }
		public float Duration { get; private set; }
		public EmitterDescriptor Descriptor { get; private set; }
		public bool Finished { get { return EmissionFinished && CurrentParticles == 0; } }
		public bool EmissionFinished { get; set; }
		public int ParticlesEmitted { get; private set; }
		public int CurrentParticles { get; protected set; }
		public TextureRef Texture { get; private set; }
		/// <summary>
		/// Finds the current bounding sphere for this emitter.
		/// </summary>
		public BoundingSphere BoundingSphere
		{
			get
			{
				// Example: growth 2, Time 5 and a start radius of length 3 give 13, capped at a
				// MaxRadius of 10, then 4 units of movement give a radius of 14.
				float maxRadius = Descriptor.RadiusGrowthRate * Time;
				maxRadius += Descriptor.StartRadius.Length();
				if ( maxRadius > Descriptor.MaxRadius )
				{
					maxRadius = Descriptor.MaxRadius;
				}

				maxRadius += totalMove;

				return new BoundingSphere( Pos, maxRadius );
			}
		}

		/// <summary>
		/// Update the emitter and the particles.
		/// </summary>
		public virtual void Update( float time )
		{
			Time += time;

			if ( !EmissionFinished )
			{
				Emit( time );
			}

			// A Duration of 0 means there is no time limit; emission then stops only through the
			// MaxParticles total or when EmissionFinished is set from outside.
			if ( Duration != 0.0f && Time > Duration )
			{
				// stop the emitter from emitting anymore particles, but let those live still alive to die of old age
				EmissionFinished = true;
			}
		}

		/// <summary>
		/// Uniform value between min and max; it also works when min is greater than max, because
		/// range is then negative.
		/// </summary>
		protected float RandomRange( float min, float max )
		{
			float range = max - min;
			return ( (float)Armada.GraphicsRandom.NextDouble() ) * range + min;
		}

		// Emit a number of new particles around the particle emitters direction and
		// up vector. The number of particles is picked between dt*minRate and dt*maxRate
		private void Emit( float time )
		{
			// incorporate any carried time from previous emissions
			time += carriedTime;

			// calculate the number of particles min and max
			float numParticlesMin = time * Descriptor.EmissionRateMin;
			float numParticlesMax = time * Descriptor.EmissionRateMax;

			// round to nearest whole number
			int intNumParticlesMin = (int)Math.Round( numParticlesMin );
			int intNumParticlesMax = (int)Math.Round( numParticlesMax );

			// Short frames are added up rather than lost, e.g. at a maximum rate of 20 a 0.02 s
			// frame gives 0.4, which rounds to 0, so the time is carried; the next 0.02 s frame
			// gives 0.8, which rounds to 1.
			if ( intNumParticlesMax == 0 )
			{
				// this update cycle doesn't emit any particles - so store the time to use next time around
				carriedTime = time;
				return;
			}
			else
			{
				// no left over time carried
				carriedTime = 0.0f;
			}

			int numParticles;
			// randomly pick the num of particles to emit this cycle
			if ( intNumParticlesMax == intNumParticlesMin )
			{
				numParticles = intNumParticlesMax;
			}
			else
			{
				// The upper bound of Next is exclusive, so the +1 lets the maximum count be
				// picked.
				numParticles = Armada.GraphicsRandom.Next( intNumParticlesMin, intNumParticlesMax + 1 );
			}

			// A MaxParticles of 0 means there is no limit on the total emitted.
			if ( Descriptor.MaxParticles != 0 && ParticlesEmitted + numParticles > Descriptor.MaxParticles )
			{
				// can't emit any more particles from this emission - the total max has been reached
				numParticles = Descriptor.MaxParticles - ParticlesEmitted;
				// stop the emitter from emitting anymore particles, but let those alive still alive to die of old age
				EmissionFinished = true;
			}

			// maxParticles is the size the vertex buffer was allocated for, so live particles must
			// never exceed it.
			if ( numParticles + CurrentParticles > maxParticles )
			{
				// can't emit more than the max possible - this ensures we don't emit more than the vertex buffer has allocated room for
				numParticles = maxParticles - CurrentParticles;
			}

			// Either clamp above can bring the count down to zero.
			if ( numParticles == 0 )
			{
				return;
			}

			EmitParticles( numParticles );
		}

		private void EmitParticles( int num )
		{
			#region Emission Frame
			// The emitter points down the positive Z-axis.  Its up vector is the positive Y-axis.
			// The velocity and acceleration vectors are relative to this world transform.

			// construct the transform to allow random directional emission via polar rectralinear
			// coordinates
			EmitterDescriptor d = Descriptor;

			Vector3 dir = Dir;
			dir.Normalize();
			Vector3 up = Up;
			up.Normalize();

			// rigidly perturb emitter direction D (UNIT LENGTH) and
			// emitter up vector U (UNIT LENGTH) but guarantee that
			// the resulting directions are linearly independent and
			// unit length

			if ( up == dir || up == -dir )
			{
				// rather than a rapid change between values due to a loss of floating point variance due to changing
				// Dir by a tiny amount when using acceleration changes to correct this problem
				up = new Vector3( 0.0f, 0.0f, -1.0f );
			}

			// make U perpendicular to D, by projecting U onto the plane with with D as the normal
			Vector3 uCrossB = up - dir * Vector3.Dot( up, dir );
			uCrossB.Normalize();

			// get the vector perpendicular to D and the plane D.U
			Vector3 dCrossuCrossB = Vector3.Cross( uCrossB, dir );
			dCrossuCrossB.Normalize();

			// directional transformation of D,U and L to an arbitrary frame
			Matrix rotationMatrix = SlimDX.Helper.FromVectors( dCrossuCrossB, uCrossB, dir, Vector3.Zero );
			#endregion
			// Every particle in the batch shares one rotation frame built from Dir and Up.
			for ( int i = 0; i < num; ++i )
			{
				// increment total particles emitted - this is used against the Descriptor.MaxParticles value to see if more should be emitted
				ParticlesEmitted++;

				// A throttled particle still counts toward ParticlesEmitted, so throttling uses up
				// the MaxParticles total without adding live particles.
				if ( ParticleSystemManager.TestThrottled() )
				{
					// don't emit the particle this is determined by the throttle - this is used to slow down the particle
					// processing and can be required because of the large number of particle effects that can be rendered
					continue;
				}

				CurrentParticles++;

				#region Particle Setup
				Particle p;
				// check if a dead particle can be reused
				ushort index;
				// A reused particle keeps its old field values; every value InitParticle and
				// Render read is overwritten below.
				if ( freeList.Count > 0 )
				{
					index = freeList.Pop();
					p = particles[index];
					p.Expired = false;
				}
				else
				{
					p = GetNewParticle();
					// add new particle
					particles.Add( p );
				}
				p.StartTime = Time;
				float life = RandomRange( d.LifespanMin, d.LifespanMax );
				p.EndTime = Time + life;
				#endregion Emission Logic
				// startRadius is the tiny radius around the emitter position from which a batch of particles are emitted
				float x = RandomRange( -d.StartRadius.X, d.StartRadius.X );
				float y = RandomRange( -d.StartRadius.Y, d.StartRadius.Y );
				float z = RandomRange( -d.StartRadius.Z, d.StartRadius.Z );
				if ( d.UpOnly && z < 0 )
				{
					z = -z;
				}
				Vector3 startPos = new Vector3( x, y, z );

				startPos = Vector3.TransformCoordinate( startPos, rotationMatrix );
				startPos += Pos;
				p.Pos = startPos;

				x = RandomRange( d.InitialVelocityMin.X, d.InitialVelocityMax.X );
				y = RandomRange( d.InitialVelocityMin.Y, d.InitialVelocityMax.Y );
				z = RandomRange( d.InitialVelocityMin.Z, d.InitialVelocityMax.Z );
				Vector3 v = new Vector3( x, y, z );
				v = Vector3.TransformCoordinate( v, rotationMatrix );

				p.InitialVelocity = v;

				x = RandomRange( d.FinalVelocityMin.X, d.FinalVelocityMax.X );
				y = RandomRange( d.FinalVelocityMin.Y, d.FinalVelocityMax.Y );
				z = RandomRange( d.FinalVelocityMin.Z, d.FinalVelocityMax.Z );
				Vector3 finalV = new Vector3( x, y, z );
				// add gravity*time
				float gravityMagnitude = RandomRange( d.GravityMin, d.GravityMax );
				// Gravity points down the emitter's -Z before the rotation, scaled by
				// gravityStrength (10) times a random factor.
				Vector3 gravity = new Vector3( 0.0f, 0.0f, -1.0f ) * gravityStrength * gravityMagnitude;
				finalV = finalV + gravity;

				// transform accross normally second (ie. axis transformation)
				finalV = Vector3.TransformCoordinate( finalV, rotationMatrix );

				Vector3 dV = finalV - v;
				// Constant acceleration that takes the velocity from v to finalV over the
				// lifespan, e.g. v = 0, finalV = 10 and life = 2 give 5 per second squared.
				dV /= life;

				p.Acceleration = dV;

				p.StartSize = RandomRange( d.InitialSizeMin, d.InitialSizeMax );
				float endSize = RandomRange( d.FinalSizeMin, d.FinalSizeMax );
				// Size change per second, so the size reaches endSize exactly at EndTime.
				p.SizeChange = ( endSize - p.StartSize ) / life;

				InitParticle( p );
			}
		}

		protected class BufRef : VertexBufferRef
		{
			ParticleEmitter emitter;

			public BufRef( ParticleEmitter ep )
				: base( Pool.Default )
			{
				emitter = ep;
				Create();
			}

			public override void Create()
			{
				// Six vertices per particle make two triangles for a quad; the point emitter needs
				// only one, but the buffer is allocated with the same size.
				int size = emitter.VertexSize * emitter.maxParticles * 6;
				Buffer = new VertexBuffer( Armada.GraphicsDevice, size, Usage.Dynamic | Usage.Points, emitter.VertexFormat, Pool );
			}
		}
	}

	/// <summary>
	/// A simple color emitter. This is *not* the typical colored point particle effect, but is used for contrails etc. It is an infinite square particle that is pointed at the camera.
	/// </summary>
	internal class ColoredParticleEmitter : ParticleEmitter
	{
		protected TextureRef circleTexture;
		private RectangleF baseUV;
		
		public ColoredParticleEmitter( EmitterDescriptor descr, Vector3 pos, Vector3 dir )
			: base( descr, pos, dir )
		{
			// Its UV rect of frame 0 is used for every quad corner.
			TextureElement tex = Battle.Battle.ImageManager.GetTextureElement("Circular Alpha");
			this.baseUV = tex.GetFrameUVRect(0);
			this.circleTexture = tex.Texture;
		}

		public override int VertexSize { get { return CustomVertex.PositionColoredTextured.Size; } }
		public override VertexFormat VertexFormat { get { return CustomVertex.PositionColoredTextured.Format; } }

		public override void Render( Camera c )
		{
			if ( CurrentParticles == 0 || circleTexture == null )
			{
				// nothing to draw
				// or the circle particle texture hasn't been set
				return;
			}

			// fill a vertex buffer with all the particles
			// allocate buffer here - would be more efficient to reuse one but only have one emitter of each type can render at once
			// so this would mean that things like contrail emitters would reuse the same buffer, but particles from different emitters would
			// interlace causing the problem
			CustomVertex.PositionColoredTextured[] verts = new CustomVertex.PositionColoredTextured[CurrentParticles * 6];

			Vector3 camZ = c.Up;
			camZ.Normalize();

			int vertIndex = 0;
			int particlesActive = 0;
			foreach ( Particle p in particles )
			{
				if ( p.Expired )
				{
					continue;
				}
				// Expiry is only detected while rendering, so CurrentParticles and the free list
				// are updated only when Render runs.
				if ( p.EndTime < Time )
				{
					// particle dead
					p.Expired = true;
					CurrentParticles--;
					if ( !EmissionFinished )
					{
						// don't bother adding any dead particles to the free list if the emitter has finished emitting
						// this is only going to be start-up, shut-down and destroyed objects, ie. not worth the overhead
						freeList.Push( (ushort)particles.IndexOf( p ) );
					}
					continue;
				}

				ColoredParticle cp = p as ColoredParticle;
				// compute current position
				// = startPos + v0t + 1/2 at^2
				float delta = Time - cp.StartTime;
				float deltaSquared = delta * delta;
				// Pos is the start position, so the position is worked out fresh from the elapsed
				// time and not built up frame by frame.
				Vector3 pos = cp.Pos + cp.InitialVelocity * delta + cp.Acceleration * ( deltaSquared / 2.0f );

				float halfSize = ( cp.StartSize + cp.SizeChange * delta ) / 2.0f;
				// The colour moves linearly from StartColor by ColorDelta per second.
				int argb = ( ( cp.StartColor + cp.ColorDelta * delta ) ).ToArgb();

				Vector3 camNormN = cp.Pos - c.Pos;
				camNormN.Normalize();

				Vector3 cross = Vector3.Cross( camNormN, c.Up );
				Vector3 frontLeft = pos + cross * -halfSize;
				Vector3 frontRight = pos + cross * halfSize;
				Vector3 topRight = frontLeft + camZ * halfSize;
				Vector3 bottomRight = frontRight + camZ * halfSize;
				Vector3 bottomLeft = frontRight - camZ * halfSize;
				Vector3 topLeft = frontLeft - camZ * halfSize;

				verts[vertIndex].Pos = topRight;
				verts[vertIndex].Color = argb;
				verts[vertIndex].Tu = this.baseUV.X;
				verts[vertIndex].Tv = this.baseUV.Y;
				vertIndex++;
				verts[vertIndex].Pos = bottomRight;
				verts[vertIndex].Color = argb;
				verts[vertIndex].Tu = this.baseUV.Right;
				verts[vertIndex].Tv = this.baseUV.Y;
				vertIndex++;
				verts[vertIndex].Pos = bottomLeft;
				verts[vertIndex].Color = argb;
				verts[vertIndex].Tu = this.baseUV.Right;
				verts[vertIndex].Tv = this.baseUV.Bottom;
				vertIndex++;
				verts[vertIndex].Pos = topRight;
				verts[vertIndex].Color = argb;
				verts[vertIndex].Tu = this.baseUV.X;
				verts[vertIndex].Tv = this.baseUV.Y;
				vertIndex++;
				verts[vertIndex].Pos = bottomLeft;
				verts[vertIndex].Color = argb;
				verts[vertIndex].Tu = this.baseUV.Right;
				verts[vertIndex].Tv = this.baseUV.Bottom;
				vertIndex++;
				verts[vertIndex].Pos = topLeft;
				verts[vertIndex].Color = argb;
				verts[vertIndex].Tu = this.baseUV.Left;
				verts[vertIndex].Tv = this.baseUV.Bottom;
				vertIndex++;

				particlesActive++;
			}

			// Discard gives a fresh buffer each frame, so the previous contents never need
			// preserving.
			DataStream stream = vb.Buffer.Lock( 0, 0, LockFlags.Discard );
			stream.WriteRange( verts );
			vb.Buffer.Unlock();
			stream.Dispose();

			Device device = Armada.GraphicsDevice;
			device.SetStreamSource( 0, vb.Buffer, 0, VertexSize );

			// Two triangles per particle that was written this frame.
			device.DrawPrimitives( PrimitiveType.TriangleList, 0, particlesActive * 2 );
		}

		protected override Particle GetNewParticle()
		{
			return new ColoredParticle();
		}

		protected override void InitParticle( Particle particle )
		{
			ColoredParticle cp = particle as ColoredParticle;
			ColorEmitterDescriptor descr = Descriptor as ColorEmitterDescriptor;

			float blendAmount = (float)Armada.GraphicsRandom.NextDouble();
			int blended = Utils.BlendColors( descr.StartColorMin.ToArgb(), descr.StartColorMax.ToArgb(), blendAmount );
			blendAmount = (float)Armada.GraphicsRandom.NextDouble();
			int blended2 = Utils.BlendColors( descr.EndColorMin.ToArgb(), descr.EndColorMax.ToArgb(), blendAmount );
			cp.StartColor = new Color4( blended );
			Color4 colorDelta = new Color4( blended2 ) - cp.StartColor;
			// Colour change per second, so the end colour is reached at EndTime.
			cp.ColorDelta = colorDelta * ( 1.0f / ( cp.EndTime - cp.StartTime ) );
		}

		/// <summary>
		/// Sets the necessary render state required for rendering the point color particles.
		/// This method does not save the current render state, therefore RestoreRenderState
		/// should be called when rendering is finished to restore the previous render state.
		/// </summary>
		public override void SetRenderState()
		{
			Device device = Armada.GraphicsDevice;
			// RGB comes only from the vertex colour; alpha is the texture alpha times the vertex
			// alpha, so the texture shapes the particle.
			device.SetTextureStageState( 0, TextureStage.ColorOperation, (int)TextureOperation.SelectArg2 );
			device.SetTextureStageState( 0, TextureStage.ColorArg1, (int)TextureArgument.Texture );
			device.SetTextureStageState( 0, TextureStage.ColorArg2, (int)TextureArgument.Diffuse );
			device.SetTextureStageState( 0, TextureStage.AlphaOperation, (int)TextureOperation.Modulate );
			device.SetTextureStageState( 0, TextureStage.AlphaArg1, (int)TextureArgument.Texture );
			device.SetTextureStageState( 0, TextureStage.AlphaArg2, (int)TextureArgument.Diffuse );
			if ( Texture == null )
			{
				device.SetTexture( 0, circleTexture.Texture );
			}
			else
			{
				device.SetTexture( 0, Texture.Texture );
			}

			// don't use the culling flags
			device.SetRenderState( RenderState.CullMode, Cull.None );
			// turn off lighting
			device.SetRenderState( RenderState.Lighting, false );
			// turn off z-buffer writing to make sure the particles don't block later drawing
			device.SetRenderState( RenderState.ZWriteEnable, false );
			// turn on alpha blending
			device.SetRenderState( RenderState.AlphaBlendEnable, true );
			device.SetRenderState( RenderState.SourceBlend, Blend.SourceAlpha );
			device.SetRenderState( RenderState.DestinationBlend, Blend.InverseSourceAlpha );
			// alpha test comparison and reference value
			device.SetRenderState( RenderState.AlphaFunc, Compare.LessEqual );
			device.SetRenderState( RenderState.AlphaRef, 0 );
			device.SetTransform( TransformState.World, Matrix.Identity );
			device.VertexFormat = CustomVertex.PositionColoredTextured.Format;
		}
		/// <summary>
		/// Restores the render state to how it was before SetRenderState was called.
		/// </summary>
		public override void RestoreRenderState()
		{
			Device d = Armada.GraphicsDevice;
			// Only z-writing is restored; the other states set above stay in effect for later
			// drawing.
			d.SetRenderState( RenderState.ZWriteEnable, true );
		}
	}

	/// <summary>
	/// A particle effect that consists of colored points of a specified size.
	/// </summary>
	internal class ColoredPointParticleEmitter : ColoredParticleEmitter
	{
		public ColoredPointParticleEmitter( EmitterDescriptor descr, Vector3 pos, Vector3 dir )
			: base( descr, pos, dir )
		{
		}

		public override void Render(Camera c)
		{
			if (CurrentParticles == 0 || circleTexture == null)
			{
				// nothing to draw
				// or the circle particle texture hasn't been set
				return;
			}

			// fill a vertex buffer with all the particles
			// allocate buffer here - would be more efficient to reuse one but only have one emitter of each type can render at once
			// so this would mean that things like contrail emitters would reuse the same buffer, but particles from different emitters would
			// interlace causing the problem
			CustomVertex.PositionSizeColor[] verts = new CustomVertex.PositionSizeColor[CurrentParticles];

			Vector3 camZ = c.Up;
			camZ.Normalize();

			int vertIndex = 0;
			int particlesActive = 0;
			foreach (Particle p in particles)
			{
				if (p.Expired)
				{
					continue;
				}
				if (p.EndTime < Time)
				{
					// particle dead
					p.Expired = true;
					CurrentParticles--;
					if (!EmissionFinished)
					{
						// don't bother adding any dead particles to the free list if the emitter has finished emitting
						// this is only going to be start-up, shut-down and destroyed objects, ie. not worth the overhead
						freeList.Push((ushort)particles.IndexOf(p));
					}
					continue;
				}

				ColoredParticle cp = p as ColoredParticle;
				// compute current position
				// = startPos + v0t + 1/2 at^2
				float delta = Time - cp.StartTime;
				float deltaSquared = delta * delta;
				Vector3 pos = cp.Pos + cp.InitialVelocity * delta + cp.Acceleration * (deltaSquared / 2.0f);

				// The full size is used here, since PointSize is a diameter.
				float halfSize = (cp.StartSize + cp.SizeChange * delta);
				int argb = ((cp.StartColor + cp.ColorDelta * delta)).ToArgb();

				verts[vertIndex].Pos = pos;
				verts[vertIndex].PointSize = halfSize;
				verts[vertIndex].Color = argb;
				vertIndex++;

				particlesActive++;
			}

			DataStream stream = vb.Buffer.Lock(0, 0, LockFlags.Discard);
			stream.WriteRange(verts);
			vb.Buffer.Unlock();
			stream.Dispose();

			Device device = Armada.GraphicsDevice;
			device.SetStreamSource(0, vb.Buffer, 0, VertexSize);
			// Software vertex processing is switched on only for this draw call and switched off
			// again afterwards.
			device.SoftwareVertexProcessing = true;
			device.DrawPrimitives(PrimitiveType.PointList, 0, particlesActive);
			device.SoftwareVertexProcessing = false;
		}

		public override void SetRenderState()
		{
			base.SetRenderState();

			Device device = Armada.GraphicsDevice;
			device.SetRenderState(RenderState.PointSpriteEnable, true);
			device.SetRenderState(RenderState.PointScaleEnable, true);
			device.SetRenderState(RenderState.PointSize, 1);
			device.SetRenderState(RenderState.PointScaleA, 0);
			device.SetRenderState(RenderState.PointScaleB, 0.0f);
			// With A = 0, B = 0 and C = 0.05, the point size falls off in proportion to the
			// distance from the camera.
			device.SetRenderState(RenderState.PointScaleC, 0.05f);

			device.VertexFormat = CustomVertex.PositionSizeColor.Format;
		}

		public override int VertexSize { get { return CustomVertex.PositionSizeColor.Size; } }

		public override VertexFormat VertexFormat { get { return CustomVertex.PositionSizeColor.Format; } }
	}
}
