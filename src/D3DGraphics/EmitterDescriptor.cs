/*
 * Describes a particle emitter as min/max ranges for duration, emission rate, start radius,
 * velocities, gravity, size and lifetime. The constructor sets built-in defaults, and ReadFromXML
 * overwrites them element by element. ReadFromXML walks the child elements of one emitter element
 * and hands unknown names to the virtual ReadElement, so a subclass can handle them. The base
 * version of ReadElement throws. Both the constructor and the reader end with
 * SetRadiusInformation, which turns velocity, gravity and lifetime into a growth rate and a
 * bounding radius. Values changed later through the setters are not reflected there until it runs
 * again.
 */
namespace Armada2526.D3DGraphics
{
    using System;
    using System.Xml;
    using global::SlimDX;

    /// <summary>
    /// A class representing the properties of a particle emitter.
    /// </summary>
    internal abstract class EmitterDescriptor
    {
        public EmitterDescriptor()
        {
            // MaxParticles, UpOnly, StartTime, Offset, Direction and TextureName are left at their
            // type defaults here: zero, false or null.
            this.Name = "default";

            // With zero durations, GetDuration returns 0 until the XML supplies both bounds.
            this.DurationMin = 0;
            this.DurationMax = 0;
            this.EmissionRateMin = 1000;
            this.EmissionRateMax = 2000f;
            this.StartRadius = new Vector3(20, 20, 0);

            this.InitialVelocityMin = new Vector3(-20, -20, 100);
            this.InitialVelocityMax = new Vector3(20, 20, 150f);
            this.FinalVelocityMin = new Vector3(-100, -100, 0);
            this.FinalVelocityMax = new Vector3(100, 100, 70);

            this.GravityMin = 0;
            this.GravityMax = 1f;

            this.InitialSizeMin = 20f;
            this.InitialSizeMax = 45f;
            this.FinalSizeMin = 20f;
            this.FinalSizeMax = 45f;

            this.LifespanMin = 2f;
            this.LifespanMax = 4f;

            this.SetRadiusInformation();
        }

        public string Name { get; private set; }
        public float DurationMin { get; set; }
        public float DurationMax { get; set; }

        /// <summary>
        /// Gets the maximum # of particles the emitter can emit at once.
        /// </summary>
        public int MaxParticles { get; set; }

        public float EmissionRateMin { get; set; }
        public float EmissionRateMax { get; set; }

        public Vector3 StartRadius { get; set; }
        public bool UpOnly { get; set; }

        public Vector3 InitialVelocityMin { get; set; }
        public Vector3 InitialVelocityMax { get; set; }
        public Vector3 FinalVelocityMin { get; set; }
        public Vector3 FinalVelocityMax { get; set; }

        public float GravityMin { get; set; }
        public float GravityMax { get; set; }

        public float InitialSizeMin { get; set; }
        public float InitialSizeMax { get; set; }
        public float FinalSizeMin { get; set; }
        public float FinalSizeMax { get; set; }

        public float LifespanMin { get; set; }
        public float LifespanMax { get; set; }

        public float StartTime { get; set; }

        public Vector3 Offset { get; set; }
        public Vector3 Direction { get; set; }

        public string TextureName { get; private set; }

        public float RadiusGrowthRate { get; protected set; }
        public float MaxRadius { get; protected set; }

        internal float GetDuration()
        {
            // If either bound is zero the result is 0, whatever the other bound is. Otherwise the
            // value is drawn uniformly from Min up to Max. For example, Min 2, Max 5 and a random
            // 0.4 give 2 + 0.4 * 3 = 3.2.
            if (this.DurationMin == 0 || this.DurationMax == 0)
                return 0;

            double delta = this.DurationMax - this.DurationMin;
            double x = (Armada.GraphicsRandom.NextDouble() * delta) + this.DurationMin;
            return (float)x;
        }

        /// <summary>
        /// Expects the reader positioned on the emitter's start element, and leaves it past that
        /// element's end tag. Each child is treated as an empty element with attributes only. After
        /// handling one child, a single Read moves on, and the loop stops at the first node that is
        /// not a start element.
        /// </summary>
        public void ReadFromXML(XmlReader xr)
        {
            // Name becomes null if the element has no Name attribute.
            this.Name = xr.GetAttribute("Name");

            xr.Read();
            while (xr.IsStartElement())
            {
                switch (xr.Name)
                {
                    case "Position":
                        {
                            // Vector3 is a struct, so reusing v for the direction after assigning
                            // Offset leaves Offset unchanged.
                            Vector3 v = Vector3.Zero;
                            v.X = DataManager.ParseFloat(xr.GetAttribute("X"));
                            v.Y = DataManager.ParseFloat(xr.GetAttribute("Y"));
                            v.Z = DataManager.ParseFloat(xr.GetAttribute("Z"));
                            this.Offset = v;
 
                            v.X = DataManager.ParseFloat(xr.GetAttribute("DirX"));
                            v.Y = DataManager.ParseFloat(xr.GetAttribute("DirY"));
                            v.Z = DataManager.ParseFloat(xr.GetAttribute("DirZ"));
                            this.Direction = v;
                        }
                        break;
                    case "Duration":
                        this.DurationMin = DataManager.ParseFloat(xr.GetAttribute("Min"));
                        this.DurationMax = DataManager.ParseFloat(xr.GetAttribute("Max"));
                        // The Delay attribute is stored as StartTime.
                        this.StartTime = DataManager.ParseFloat(xr.GetAttribute("Delay"));
                        break;

                    case "EmissionRate":
                        this.EmissionRateMin = DataManager.ParseFloat(xr.GetAttribute("Min"));
                        this.EmissionRateMax = DataManager.ParseFloat(xr.GetAttribute("Max"));
                        break;
                    case "Start":
                        {
                            Vector3 v = Vector3.Zero;
                            v.X = DataManager.ParseFloat(xr.GetAttribute("XRadius"));
                            v.Y = DataManager.ParseFloat(xr.GetAttribute("YRadius"));
                            v.Z = DataManager.ParseFloat(xr.GetAttribute("ZRadius"));
                            this.StartRadius = v;

                            // bool.Parse throws unless UpOnly is present and reads "true" or
                            // "false", so every Start element must include it.
                            this.UpOnly = bool.Parse(xr.GetAttribute("UpOnly"));
                        }
                        break;

                    case "InitialVelocity":
                        {
                            Vector3 v = Vector3.Zero;
                            v.X = DataManager.ParseFloat(xr.GetAttribute("XMin"));
                            v.Y = DataManager.ParseFloat(xr.GetAttribute("YMin"));
                            v.Z = DataManager.ParseFloat(xr.GetAttribute("ZMin"));
                            this.InitialVelocityMin = v;

                            v.X = DataManager.ParseFloat(xr.GetAttribute("XMax"));
                            v.Y = DataManager.ParseFloat(xr.GetAttribute("YMax"));
                            v.Z = DataManager.ParseFloat(xr.GetAttribute("ZMax"));
                            this.InitialVelocityMax = v;
                        }
                        break;
                    case "FinalVelocity":
                        {
                            Vector3 v = Vector3.Zero;

                            v.X = DataManager.ParseFloat(xr.GetAttribute("XMin"));
                            v.Y = DataManager.ParseFloat(xr.GetAttribute("YMin"));
                            v.Z = DataManager.ParseFloat(xr.GetAttribute("ZMin"));
                            this.FinalVelocityMin = v;

                            v.X = DataManager.ParseFloat(xr.GetAttribute("XMax"));
                            v.Y = DataManager.ParseFloat(xr.GetAttribute("YMax"));
                            v.Z = DataManager.ParseFloat(xr.GetAttribute("ZMax"));
                            this.FinalVelocityMax = v;
                        }
                        break;
                    case "Size":
                        this.InitialSizeMin = DataManager.ParseFloat(xr.GetAttribute("StartMin"));
                        this.InitialSizeMax = DataManager.ParseFloat(xr.GetAttribute("StartMax"));
                        this.FinalSizeMin = DataManager.ParseFloat(xr.GetAttribute("EndMin"));
                        this.FinalSizeMax = DataManager.ParseFloat(xr.GetAttribute("EndMax"));
                        break;

                    case "Gravity":
                        this.GravityMin = DataManager.ParseFloat(xr.GetAttribute("Min"));
                        this.GravityMax = DataManager.ParseFloat(xr.GetAttribute("Max"));
                        break;

                    case "Lifetime":
                        this.LifespanMin = DataManager.ParseFloat(xr.GetAttribute("Min"));
                        this.LifespanMax = DataManager.ParseFloat(xr.GetAttribute("Max"));
                        break;

                    case "Texture":
                        this.TextureName = xr.GetAttribute("File");
                        break;

                    default:
                        // Only names a subclass handles are accepted here; the base ReadElement
                        // throws an XmlException naming the element.
                        this.ReadElement(xr);
                        break;
                }

                xr.Read();
            }

            xr.Read(); // eat the end element tag
            
            // Recomputes the growth rate and radius from the values just loaded, replacing those
            // computed from the constructor defaults.
            this.SetRadiusInformation();
        }

        protected virtual void ReadElement(XmlReader xr)
        {
            throw new XmlException("Unknown element " + xr.Name + "\nin particle emitter descriptor");
        }

        protected void SetRadiusInformation()
        {
            float speedX;
            float speedY;
            float speedZ;
            float speedW;

            // The lengths of the four velocity vectors serve as speeds, and the largest becomes
            // the fastest a particle can start or end.
            speedX = this.InitialVelocityMin.Length();
            speedY = this.InitialVelocityMax.Length();
            speedZ = this.FinalVelocityMin.Length();
            speedW = this.FinalVelocityMax.Length();

            float maximumSpeed;
            maximumSpeed = Math.Max(Math.Max(speedY, speedX), Math.Max(speedZ, speedW));
            // Gravity adds GravityMax * LifespanMax * 10 to that speed. With the defaults, the
            // largest speed is the length of (100,100,70), about 157.8, and 1 * 4 * 10 adds 40,
            // giving about 197.8.
            maximumSpeed += this.GravityMax * this.LifespanMax * 10;

            this.RadiusGrowthRate = maximumSpeed;
            // The radius is the distance covered at that speed over the longest lifespan, plus the
            // length of the start radius. With the defaults, 197.8 * 4 + 28.3 gives about 819.5.
            this.MaxRadius = maximumSpeed * this.LifespanMax + this.StartRadius.Length();
        }
    }
}
