/*
 * Groups defences that are laid out together and places them when Deploy is called. Each item
 * points back at the cluster through its Cluster property, and the list-taking constructor, Add
 * and Remove keep that link in step with Items. Orbital clusters go on a ring offset from the
 * planet origin. Every other location puts items on concentric rings around the cluster's latitude
 * and longitude, projected onto the planet surface, with an optional central item at the middle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SlimDX;

using Armada2526.CoreTypes;
using Armada2526.Battle.Graphix;

namespace Armada2526.Battle
{
	class DefenceCluster
	{
		/// <summary>
		/// Order matters: the circle layout fills ring slots in this order, and the orbital layout
		/// spaces items by index.
		/// </summary>
		private List<BDefence> _items = new List<BDefence>();
		private double _latitude = 0.0f, _longitude = 0.0f;

		public DefenceCluster() 
        {
            DeploymentLocation = DefenceType.DeploymentLocation.Regular;
        }

		public DefenceCluster(double lat, double lng)
		{
			SetPosition(lat, lng);
            DeploymentLocation = DefenceType.DeploymentLocation.Regular;
		}

        /// <summary>
        /// Latitude and longitude are not set here and stay at zero until SetPosition is called.
        /// </summary>
        public DefenceCluster(DefenceType.DeploymentLocation loc, List<BDefence> defList)
        {
            this.DeploymentLocation = loc;
            this.Items.AddRange(defList);
            foreach (BDefence d in defList)
            {
                d.Cluster = this;
            }
        }

		public List<BDefence> Items
		{
			get { return _items; }
		}

		public double Latitude
		{
			get { return _latitude; }
		}

		public double Longitude
		{
			get { return _longitude; }
		}

		public Vector3 Center
		{
			get 
			{
                return Battle.Current.PlanetRenderer.PolarToCartesian(_latitude, _longitude);
			}
		}
		
		public DefenceType.DeploymentLocation DeploymentLocation 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// DeployCircle leaves this item out of ring spacing and ring counting, skips it when it
        /// meets it in Items, and places it at the cluster point.
        /// </summary>
        public BDefence CentralItem 
        { 
            get;
            set; 
        }

        public bool HasSunbeam 
        { 
            get; 
            set; 
        }

		public void Add(BDefence d)
		{
			Items.Add(d);
            d.Cluster = this;
		}

        public void Remove(BDefence d)
        {
            Items.Remove(d);
            d.Cluster = null;
        }

		public void Deploy()
		{
			switch (DeploymentLocation)
			{
				case DefenceType.DeploymentLocation.Orbital:
					DeployOrbital();
					break;

				case DefenceType.DeploymentLocation.Central:
				case DefenceType.DeploymentLocation.Regular:
					DeployCircle();
					break;

				default:
					DeployCircle();
					break;
			}
		}

		public void SetPosition(double lat, double lng)
		{
			_latitude = lat;
			_longitude = lng;
		}

		/// <summary>
		/// Compares squared distances, which rank items the same as true distances without a square
		/// root.
		/// </summary>
		public BDefence GetNearestTo(Vector3 p)
		{
			return Cydato.AIUtils.FindBestMin<BDefence>(Items, delegate(BDefence d)
                {
                    return (d.Pos3 - p).LengthSquared();
                });
		}

		#region Layout
		private void DeployCircle()
		{
			Vector3 center = Battle.Current.PlanetRenderer.PolarToCartesian(Latitude, Longitude);
			// Turns the flat ring, built in the XY plane, by the latitude about X and then by the
			// longitude about Z, before it is moved to the centre.
			Matrix transform = Matrix.RotationX((float)-(System.Math.PI / 2 - Latitude)) * Matrix.RotationZ((float)(System.Math.PI / 2 + Longitude));
			
			float maxLength = 0;
            foreach (BDefence d in Items)
            {
                if (d != CentralItem)
                {
                    if (d.Width > maxLength)
                    {
                        maxLength = d.Width;
                    }
                }
            }

			// straight is the spacing between neighbours along a ring; rounded is the radial gap
			// between rings. With maxLength 200 they are 500 and 700.
			float straight = maxLength + 300;
			float rounded = maxLength + 500;
			int unitsLeft = Items.Count;
            if (CentralItem != null)
            {
                unitsLeft--;
            }

            // The first ring must clear the central item: a 2000-wide central item with maxLength
            // 400 gives max(1000, 1000 + 100 + 200) = 1300.
            int innerRadius = 1000;
            if (CentralItem != null)
            {
                innerRadius = (int)System.Math.Max(innerRadius, CentralItem.Width / 2 + 100 + maxLength / 2);
                innerRadius = (int)System.Math.Max(innerRadius, CentralItem.Length / 2 + 100 + maxLength / 2);
            }
            
            // This is the radius one ring would need to hold every unit, and extra rings are
            // counted only when it exceeds the inner radius. Example: 20 units at spacing 500 give
            // about 1592; ring one (radius 1000) holds 12, ring two (radius 1700) holds 21, so
            // circles ends at 2.
            double limitCircumference = (unitsLeft * straight) / (2 * System.Math.PI);
            int circles = 1;
            if ( limitCircumference > innerRadius)
			{
                int tunits = unitsLeft;
				while (tunits > 0)
				{
					float r = innerRadius + rounded * (circles - 1);
					float circumference = (float)(2 * (System.Math.PI * r));
					tunits -= (int)(circumference / straight);
					if (tunits > 0)
					{
						circles++;
					}
				}
            }

			int actualPlaced = 0;

			for (int circle = 0; circle < circles; circle++)
			{
				double r = innerRadius + rounded * circle;
                double circumference = 2 * r * System.Math.PI;
                int items = (int)(circumference / straight);
                // The last ring is cut down to the items still unplaced, so its slots spread
                // evenly over the whole circle.
                if (items + actualPlaced >= Items.Count)
                {
                    items = Items.Count - actualPlaced;
                }

                for (int pos = 0; pos < items && actualPlaced < Items.Count; pos++)
                {
                    double theta = 2 * System.Math.PI * pos / items;
                    double x = r * System.Math.Cos(theta);
                    double y = r * System.Math.Sin(theta);
                    double z = 0.0f; 

                    Vector3 offset = new Vector3((float)x, (float)y, (float)z);

                    offset = Vector3.TransformCoordinate(offset, transform);

                    offset += center;

                    
                    // Moves the point along its direction from the planet origin so it lies on the
                    // sphere of the renderer's radius.
                    Vector3 temp = offset - PlanetRenderer.Origin;
                    temp.Normalize();
                    temp *= (PlanetRenderer.Radius);
                    offset = temp + PlanetRenderer.Origin;

                    // The central item is passed over in list order and the slot goes to the next
                    // item; if it was last, the ring stops.
                    if (Items[actualPlaced] == CentralItem)
                    {
                        actualPlaced++;
                        if (actualPlaced >= Items.Count)
                        {
                            break;
                        }
                    }

                    Items[actualPlaced++].PositionOnPlanet(offset);
                }
			}

            if (CentralItem != null)
            {
                Vector3 cl = center; 
                Vector3 normCl = cl - PlanetRenderer.Origin;
                normCl.Normalize();
                normCl *= (PlanetRenderer.Radius);
                cl = normCl + PlanetRenderer.Origin;

                CentralItem.PositionOnPlanet(cl);
            }
		}

		private void DeployOrbital()
		{
            double deployHeight = 18000.0f;

            Vector3 mid = PlanetRenderer.Origin;

            int unitsLeft = Items.Count;
            for( int pos = 0; pos < unitsLeft; pos++ )
            {
                // The half-step shift offsets every angle by pi/n: four items sit at 45, 135, 225
                // and 315 degrees.
                double theta = pos * 2*Math.PI/unitsLeft;

                // Adjust for positional issues
                if (unitsLeft > 0)
                {
                    theta += Math.PI * 2 / (unitsLeft * 2);
                }

                float x = (float)(deployHeight * Math.Cos(theta));
			    float y = (float)(deployHeight * Math.Sin(theta));
			    float z = PlanetRenderer.Origin.Z - 12000.0f;	

                this.Items[pos].PositionOnPlanet(new Vector3(x + mid.X, y + mid.Y, z));

                // Both vectors are negated after placement, so the flip applies to whatever
                // orientation PositionOnPlanet left.
                this.Items[pos].Dir3 = -this.Items[pos].Dir3;
                this.Items[pos].UpDir3 = -this.Items[pos].UpDir3;
            }
		}
		#endregion
	}
}
