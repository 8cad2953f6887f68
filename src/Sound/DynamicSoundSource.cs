/*
 * Pooled 3D sound sources that limit how many irrKlang sounds play at once to MaxActiveSounds,
 * chosen by a priority built from gain and distance to the listener. Create takes a source from
 * freeList, allocating a new pool of 200 when it is empty, and Remove stops its sound and returns
 * it. Each Update drops finished entries from activeSounds, re-ranks them, lets waiting sources
 * with higher priority displace the lowest one, then starts and moves the playing sounds.
 * activeSounds is kept in descending priority order with activePriorities holding matching values
 * by index, and ReStart must run before Create or Update so that array exists.
 */
using System.Collections.Generic;
using SlimDX;
using IrrKlang;

namespace Armada2526.Sound
{
    internal sealed class DynamicSoundSource
    {
        /// <summary>
        /// Non-null only while an irrKlang sound exists for this source; Start sets it, and it is
        /// cleared when the sound is stopped.
        /// </summary>
        private IrrKlang.ISound sound = null;
        private bool looping = false;
        /// <summary>
        /// True from Init until Remove; UpdateActiveSoundList skips pooled sources that are not
        /// active.
        /// </summary>
        private bool active = false;

        /// <summary>
        /// Sources allowed to play, highest priority first, so the last entry is the one to
        /// displace.
        /// </summary>
        private static List<DynamicSoundSource> activeSounds =
            new List<DynamicSoundSource>();
        private static float[] activePriorities;

        private static Vector3 listener;

        private const int soundsPerPool = 200;

        /// <summary>
        /// Keeps every allocated source reachable so UpdateActiveSoundList can scan all of them for
        /// candidates.
        /// </summary>
        private static List<DynamicSoundSource[]> pools =
            new List<DynamicSoundSource[]>();
        private static LinkedList<DynamicSoundSource> freeList =
            new LinkedList<DynamicSoundSource>();

        /// <summary>
        /// One-shot sources created since the last Update; any that still have no sound at the end
        /// of Update are marked finished, so a one-shot that loses the priority contest is dropped
        /// instead of waiting.
        /// </summary>
        private static List<DynamicSoundSource> newNonLoopingList =
            new List<DynamicSoundSource>();

        /// <summary>
        /// Sources are made only by CreateNewPool and reused through freeList.
        /// </summary>
        private DynamicSoundSource()
        {
        }

        private void Init(Sound3D sound, Vector3 pos, bool loop)
        {
            this.SoundData = sound;
            this.Pos = pos;
            this.looping = loop;
            this.active = true;
            this.Velocity = Vector3.Zero;
            this.Volume = 1;
            this.Finished = false;
        }

        public Vector3 Pos { get; set; }

        public Vector3 Velocity { get; set; }

        public float Volume { get; set; }

        public bool Finished { get; private set; }

        public Sound3D SoundData { get; private set; }

        public static int MaxActiveSounds { get; private set; }

        /// <summary>
        /// Stops the current sounds without disposing them and resizes both lists; the stopped
        /// sources keep their active flag, so the next Update can choose them again.
        /// </summary>
        public static void ReStart(int maxSounds)
        {
            MaxActiveSounds = maxSounds;

            if (activeSounds != null)
            {
                foreach (DynamicSoundSource ds in activeSounds)
                {
                    if (ds.sound != null)
                    {
                        ds.sound.Stop();
                        ds.sound = null;
                    }
                }
            }

            activeSounds = new List<DynamicSoundSource>(MaxActiveSounds);
            activePriorities = new float[MaxActiveSounds];
        }

        /// <summary>
        /// Looping sources are always returned and wait for a slot in Update. A one-shot is
        /// returned to the pool and null is returned when the list is full and its priority is
        /// below the lowest active one, judged against the listener from the last Update.
        /// </summary>
        public static DynamicSoundSource Create(string soundName, Vector3 pos,
            bool loop)
        {
            if (freeList.First == null)
                CreateNewPool();

            DynamicSoundSource ds = freeList.First.Value;
            freeList.RemoveFirst();

            ds.Init(Sound3D.Get(soundName), pos, loop);

            if (loop == false)
            {
                // The list is sorted descending, so index Count - 1 is the lowest: with 32 of 32
                // slots used and a lowest priority of 0.5, a one-shot at 0.3 is discarded.
                if (activeSounds.Count >= MaxActiveSounds &&
                    ds.PriorityToPlay() < activePriorities[activeSounds.Count - 1])
                {
                    Remove(ds);
                    return null; // Too soft and not important to play it
                }
                newNonLoopingList.Add(ds);
            }

            return ds;
        }

        /// <summary>
        /// Pushes the source onto the front of freeList, so the next Create reuses it first.
        /// </summary>
        public static void Remove(DynamicSoundSource ds)
        {
            if (ds.sound != null)
            {
                ds.sound.Stop();
                ds.sound.Dispose();
                ds.sound = null;
            }
            activeSounds.Remove(ds);
            ds.active = false;
            freeList.AddFirst(ds);
        }

        public static void Update(Vector3 listenerPos)
        {
            // mark each sound as finished after irrKlang says so
            foreach (DynamicSoundSource ds in activeSounds)
            {
                // Entries whose Start got no sound are dropped from the list here; one-shots among
                // them are finished, while looping ones stay active and remain candidates.
                if ((ds.sound == null && ds.looping == false) ||
                    (ds.sound != null && ds.sound.Finished))
                {
                    ds.Finished = true;
                }
            }
            activeSounds.RemoveAll(ds => ds.Finished || ds.sound == null);

            listener = listenerPos;
            // Sorting first makes the last entry the true lowest before UpdateActiveSoundList
            // compares against it, and starting sounds comes last so only sources that kept a slot
            // are played.
            SortActiveSoundList();
            UpdateActiveSoundList();
            UpdateActiveSounds();

            foreach (DynamicSoundSource ds in newNonLoopingList)
            {
                if (ds.sound == null)
                {
                    ds.Finished = true;
                }
            }
            newNonLoopingList.Clear();
        }

        /// <summary>
        /// Disposes playing sounds and drops every pool; sources still held by callers belong to no
        /// pool or free list afterwards, and the next Create allocates a fresh pool.
        /// </summary>
        public static void ClearAll()
        {
            foreach (DynamicSoundSource ds in activeSounds)
            {
                if (ds.sound == null)
                    continue;
                ds.sound.Stop();
                ds.sound.Dispose();
            }
            activeSounds.Clear();
            pools.Clear();
            newNonLoopingList.Clear();
            freeList.Clear();
        }

        /// <summary>
        /// Distance is clamped up to MinDist and beyond a nonzero MaxDist the result is 0. Example:
        /// MinDist 10, distance 20, gain 1 gives 1 × 100 / 400 = 0.25; anywhere within MinDist
        /// gives gain squared. The 0.00001 keeps the divisor nonzero when MinDist is 0 and the
        /// source sits on the listener.
        /// </summary>
        private float PriorityToPlay()
        {
            float dx = Pos.X - listener.X;
            float dy = Pos.Y - listener.Y;
            float dz = Pos.Z - listener.Z;
            float distSquared = (dx * dx + dy * dy + dz * dz) + 0.00001f;
            float minDist2 = SoundData.MinDist * SoundData.MinDist;
            if (distSquared < minDist2)
                distSquared = minDist2;

            if (SoundData.MaxDist != 0)
            {
                float maxDist2 = SoundData.MaxDist * SoundData.MaxDist;
                if (distSquared > maxDist2)
                    return 0; // no chance of hearing in this sound
            }

            float gain = Volume * SoundData.Volume * SoundData.Priority;
            float gain2 = gain * gain;

            /*
             * Since (A) the falloff is linear, and (B) we're ranking sounds,
             * rather than volumes, there is no need to do Sqrt here.
             */
            float priority = gain2 * minDist2 / distSquared;

            return priority;
        }

        private void Start()
        {
            // Play3D can return null, leaving the source without a sound; Update then drops it
            // from activeSounds.
            sound = SoundManager.Play3D(SoundData.File, Pos.X, Pos.Y, Pos.Z, looping);
            if (sound == null)
                return;

            sound.Volume = Volume * SoundManager.SFXVolume;
            sound.MinDistance = SoundData.MinDist;
            // A MaxDist of 0 leaves irrKlang's own maximum distance in place.
            if (SoundData.MaxDist != 0)
                sound.MaxDistance = SoundData.MaxDist;

            if (SoundData.MaxPitch != 1 || SoundData.MinPitch != 1)
            {
                if (SoundData.MaxPitch == SoundData.MinPitch)
                {
                    sound.PlaybackSpeed = SoundData.MinPitch;
                }
                else
                {
                    // Picks a speed in [MinPitch, MaxPitch): with 0.9 and 1.1 and a factor of 0.5
                    // the speed is 1.0.
                    double pitchFactor = Armada.GraphicsRandom.NextDouble();
                    double pitch = SoundData.MinPitch +
                        (pitchFactor * (SoundData.MaxPitch - SoundData.MinPitch));
                    sound.PlaybackSpeed = (float) pitch;
                }
            }
        }

        private static void CreateNewPool()
        {
            DynamicSoundSource[] pool = new DynamicSoundSource[soundsPerPool];
            for (int x = 0; x < soundsPerPool; x++)
            {
                DynamicSoundSource ds = new DynamicSoundSource();
                pool[x] = ds;
                freeList.AddFirst(ds);
            }
            pools.Add(pool);
        }

        /// <summary>
        /// When the list is not full lowestPriority stays 0, so any waiting source with a priority
        /// above 0 is inserted. When it is full a candidate must beat the lowest entry by 20%:
        /// against 0.5 it needs more than 0.6. A displaced one-shot is marked finished, while a
        /// displaced looping source stays active and can come back later.
        /// </summary>
        private static void UpdateActiveSoundList()
        {
            DynamicSoundSource dsLowest = null;
            float lowestPriority = 0;
            if (activeSounds.Count == MaxActiveSounds)
            {
                dsLowest = activeSounds[activeSounds.Count - 1];
                lowestPriority = dsLowest.PriorityToPlay();
                lowestPriority *= 1.2f; // Hysteresis to reduce dithering
            }

            foreach (DynamicSoundSource[] pool in pools)
            {
                for (int x = 0; x < soundsPerPool; x++)
                {
                    DynamicSoundSource ds = pool[x];

                    if (ds.active == false)
                        continue;

                    if (ds.sound != null)
                        continue; // sound already active

                    if (ds.Finished)
                        continue; // it is done

                    // This sound may belong in active sound list.
                    float priority = ds.PriorityToPlay();
                    if (priority <= lowestPriority)
                        continue;

                    // Removing the lowest entry before InsertSound keeps activeSounds from growing
                    // past MaxActiveSounds and activePriorities in range.
                    if (dsLowest != null)
                    {
                        activeSounds.Remove(dsLowest);
                        if (dsLowest.sound != null)
                        {
                            dsLowest.sound.Stop();
                            dsLowest.sound.Dispose();
                            dsLowest.sound = null;
                        }
                        if (dsLowest.looping == false)
                        {
                            dsLowest.Finished = true; // we don't need to play it
                        }
                    }

                    // make sound the new lowest priority one
                    InsertSound(ds);
                    if (activeSounds.Count == MaxActiveSounds)
                    {
                        dsLowest = activeSounds[activeSounds.Count - 1];
                        lowestPriority = dsLowest.PriorityToPlay();
                        lowestPriority *= 1.2f; // Hyterisis to reduce dithering
                    }
                    // we could continue here, enxt sound could have the same priority
                    // but eh, it's a bit more conservitive.
                }
            }
        }

        /// <summary>
        /// Priorities are recomputed each frame because sources and the listener move; the bubble
        /// sort orders them high to low and stops after a pass with no swaps, which usually comes
        /// early since last frame's order is mostly kept.
        /// </summary>
        private static void SortActiveSoundList()
        {
            int soundCount = activeSounds.Count;

            for (int x = 0; x < soundCount; x++)
            {
                activePriorities[x] = activeSounds[x].PriorityToPlay();
            }

            // Possibly update all priorities and use bubble sort
            for (int x = 0; x < soundCount - 1; x++)
            {
                bool swapped = false;
                for (int y = 0; y < soundCount - 1 - x; y++)
                {
                    if (activePriorities[y] < activePriorities[y + 1])
                    {
                        // swap two items
                        float priority = activePriorities[y];
                        activePriorities[y] = activePriorities[y + 1];
                        activePriorities[y + 1] = priority;
                        DynamicSoundSource ds = activeSounds[y];
                        activeSounds[y] = activeSounds[y + 1];
                        activeSounds[y + 1] = ds;
                        swapped = true;
                    }
                }
                if (swapped == false)
                    break; // We are done
            }
        }

        /// <summary>
        /// Scans from the end for the last entry with a higher priority and inserts after it,
        /// shifting priorities up by one. With [0.9, 0.5, 0.2] a new 0.4 lands at index 2; a new
        /// 0.5 lands at index 1, ahead of the equal entry.
        /// </summary>
        private static void InsertSound(DynamicSoundSource ds)
        {
            float priority = ds.PriorityToPlay();
            int insertSpot = 0;
            int soundCount = activeSounds.Count;

            for (int x = soundCount - 1; x >= 0; x--)
            {
                if (activePriorities[x] > priority)
                {
                    insertSpot = x + 1;
                    break;
                }
            }

            activeSounds.Insert(insertSpot, ds);
            for (int x = soundCount - 1; x >= insertSpot; x--)
                activePriorities[x + 1] = activePriorities[x];
            activePriorities[insertSpot] = priority;
        }

        /// <summary>
        /// Starts any source without a sound and pushes position, velocity and volume each frame,
        /// so changes to SFXVolume take effect on sounds already playing.
        /// </summary>
        private static void UpdateActiveSounds()
        {
            foreach (DynamicSoundSource ds in activeSounds)
            {
                if (ds.sound == null)
                    ds.Start();

                if (ds.sound != null)
                {
                    ds.sound.Position = new Vector3D(ds.Pos.X, ds.Pos.Y, ds.Pos.Z);
                    ds.sound.Velocity = new Vector3D(ds.Velocity.X,
                        ds.Velocity.Y, ds.Velocity.Z);
                    ds.sound.Volume = ds.Volume * SoundManager.SFXVolume;
                }
            }
        }
    }
}
