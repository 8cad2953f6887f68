/*
 * Builds a static, ordered registry of habitat types from XML and looks them up by name. The
 * position of each type in Types is its index, which other code uses to address per-habitat
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Armada2526.CoreGame
{
	internal class HabitatType 
	{ 
		private HabitatType( string name )
		{
			Name = name;
			// Index is taken before the caller adds the object, so the first type read gets 0, the
			// next 1.
			Index = Types.Count; 
		}
        static HabitatType()
        {
             Types = new List <HabitatType>();
        }
        public static List <HabitatType> Types{get; private set;}
		public static void ReadDefinitions( XmlReader xr )
		{
			while (xr.IsStartElement("HabitatType"))
			{
				System.Diagnostics.Trace.Assert(Types.Count > 0 || xr.GetAttribute( "Name" ) == "Default", "First habitat type must be default" );
				HabitatType newHT = new HabitatType( xr.GetAttribute( "Name" ) );
				Types.Add( newHT );
				xr.Read();
			}
			// leave xr at the end of the ht tag
		}
		
		public static int GetIndex( string name )
		{
			return Types.FindIndex( delegate( HabitatType x )
			                  		{
			                  			return x.Name == name;
			                  		} );			
		}

		public string Name { get; private set; }
		public int Index {get; set;}		
	}
}
