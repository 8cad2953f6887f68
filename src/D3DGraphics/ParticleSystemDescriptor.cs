/*
 * Describes a particle effect as a named list of emitter descriptors, built either as a
 * two-emitter test setup or from an XML element. ReadFromXML expects the reader on the system's
 * start element, reads its Emitter children and leaves the reader past the end element.
 */
using System.Collections.Generic;
using SlimDX;
using System.Xml;
using Armada2526.SlimDX;

namespace Armada2526.D3DGraphics
{
	class ParticleSystemDescriptor
	{
		public ParticleSystemDescriptor()
		{
			// Test setup: one emitter along +z at time 0, and one along +x, offset 1000 on x, that
			// starts at time 10 and so waits in ParticleSystem's queue.
			this.Name = "Test Descriptor";

			ColorEmitterDescriptor emitter = new ColorEmitterDescriptor();
			emitter.Direction = new Vector3(0, 0, 1);
			_emitters.Add(emitter);

			emitter = new ColorEmitterDescriptor();
			emitter.Direction = new Vector3(1, 0, 0);
			emitter.Offset = new Vector3(1000, 0, 0);
			emitter.StartTime = 10;
			_emitters.Add(emitter);
		}

		public ParticleSystemDescriptor(XmlReader xr)
		{
			this.ReadFromXML(xr);
		}

		public string Name
		{
			get;
			private set;
		}


		List<EmitterDescriptor> _emitters = new List<EmitterDescriptor>();
		public List<EmitterDescriptor> Emitters
		{
			get
			{
				return _emitters;
			}
		}

		public void ReadFromXML(XmlReader xr)
		{
			Name = xr.GetAttribute("Name");
			xr.Read();
			while (xr.NodeType != XmlNodeType.EndElement)
			{
				if (xr.NodeType == XmlNodeType.Element)
				{
					if (xr.Name == "Emitter")
					{
						string eName = xr.GetAttribute("Name");
						// An Emitter whose Name matches an existing entry is read into that entry,
						// so reading twice updates it instead of adding a duplicate; unmatched
						// names become new ColorEmitterDescriptors.
						EmitterDescriptor ed = Emitters.Find(x => x.Name == eName);
						if (ed == null)
						{
							ed = new ColorEmitterDescriptor();
							Emitters.Add(ed);
						}
						
						// The loop does not advance the reader after this call, so it depends on
						// ed.ReadFromXML moving past the emitter element.
						ed.ReadFromXML(xr);
					}
					else
						throw new XmlException("Unknown element " + xr.Name + " in particle system descriptor");
				}
				else xr.Read();
			}
			xr.Read();
		}
		
	}
}
