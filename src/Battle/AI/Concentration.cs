/*
 * Clusters military objects into concentrations in which each member lies within a join radius of
 * at least one other member, so chains of nearby units form one group. Each concentration keeps
 * its members, a count and a bounding sphere. Add moves the sphere cheaply as members arrive, and
 * Optimize refits it from all positions. The sphere serves as a quick rejection test in CanJoin
 * before member-by-member distance checks. The static methods build and maintain a shared list of
 * concentrations, merging any that a new or moved object bridges and splitting ones whose members
 * have drifted apart.
 */
using System;
using System.Collections.Generic;
using SlimDX;

namespace Armada2526.Battle.AI
{
    internal class Concentration
    {
        public Concentration()
        {
            Members = new LinkedList<MilitaryObject>();
        }

        public LinkedList<MilitaryObject> Members
        {
            get;
            private set;
        }
        public Vector3 Center
        {
            get; private set;
        }
        public float Radius
        {
            get;
            private set;
        }
        /// <summary>
        /// Kept in step with Members by hand in every add, remove and merge; Optimize sizes its
        /// point array from it.
        /// </summary>
        public int Count
        {
            get;
            private set;
        }
        /// <summary>
        /// Refits Center and Radius to a bounding sphere of every member position; Remove and
        /// RemoveAll call it only while Count is above zero.
        /// </summary>
        public void Optimize()
        {
            Vector3[] verts = new Vector3[Count];
            int i = 0;
            foreach (MilitaryObject obj in Members)
            {
                verts[i++] = obj.Pos3;
            }
            BoundingSphere bs = BoundingSphere.FromPoints(verts);
            Radius = bs.Radius;
            Center = bs.Center;
        }
        public void Remove(MilitaryObject it)
        {
            Members.Remove(it);
            Count -= 1;
            if (Count != 0)
                Optimize();
        }
        /// <summary>
        /// Next is read before a node is removed because a removed node no longer links to its
        /// successor. The sphere is refitted once at the end, and only if something was removed and
        /// members remain.
        /// </summary>
        public void RemoveAll(Predicate<MilitaryObject> pred)
        {
            bool changed = false;
            LinkedListNode<MilitaryObject> next;
            for (LinkedListNode<MilitaryObject> node = Members.First; node != null; node = next)
            {
                next = node.Next;
                if (pred(node.Value))
                {
                    Members.Remove(node);
                    changed = true; Count -= 1;
                }
            }
            if (changed && Count > 0)
                Optimize();
        }


        public static List<Concentration> MakeConcentrations(List<MilitaryObject> items, float radius)
        {
            List<Concentration> concs = new List<Concentration>();
            return AddToConcentrations(concs, items, radius);
        }

        /// <summary>
        /// Works through items one at a time, mutating concs in place and returning that same list.
        /// An item that touches no concentration starts its own, and one that touches exactly one
        /// joins it. One that touches several bridges them, so all of them are pulled out, merged
        /// into one, given the item, and the merged one is appended.
        /// </summary>
        public static List<Concentration> AddToConcentrations(List<Concentration> concs, 
            List<MilitaryObject> items, float radius)
        {
            foreach (MilitaryObject mo in items)
            {
                List<Concentration> toMerge = null;
                Concentration first = null;
                foreach (Concentration c in concs)
                {
                    if (c.CanJoin(mo, radius))
                    {
                        if( first == null)
                        {
                            first = c;
                            continue;
                        }
                        if (toMerge == null)
                        {
                            toMerge = new List<Concentration>();
                            toMerge.Add(first);
                        }
                        toMerge.Add(c);
                    }
                }
                if (first == null)
                {
                    Concentration c = new Concentration();
                    c.Add(mo);
                    concs.Add(c);
                }
                else
                {
                    if (toMerge == null)
                    {
                        first.Add(mo);
                    }
                    else
                    {
                        foreach (Concentration c in toMerge)
                        {
                            concs.Remove(c);
                        }
                        Concentration merged = Merge(toMerge);
                        merged.Add(mo);
                        concs.Add(merged);
                    }
                }
            }
            return concs;
        }
        /// <summary>
        /// Re-clusters c's own members from scratch to split it where they have moved apart; c must
        /// have at least one member, because newCons[0] is read unconditionally. The largest piece
        /// takes over c so that c keeps its place in concs. Each other piece is merged with
        /// whatever concentrations it now reaches, or appended. Finally c is merged with any
        /// neighbours it has come to touch.
        /// </summary>
        public static void Update(Concentration c, List<Concentration> concs, float radius)
        {
            List<MilitaryObject> objs = new List<MilitaryObject>(c.Members);
            List<Concentration> newCons = MakeConcentrations(objs, radius);

            Concentration best = newCons[0];
            if (newCons.Count > 1)
            {
                foreach(Concentration bc in newCons)
                {
                    if (bc.Count > best.Count)
                        best = bc;
                }
            }
            newCons.Remove(best);
            // c adopts the list object of the largest piece instead of copying its members.
            c.Members = best.Members; c.Radius = best.Radius; c.Center = best.Center;
            c.Count = best.Count;
            c.Optimize();
            foreach (Concentration bc in newCons)
            {
                List<Concentration> toMerge = CreateMergeList(bc, concs, radius);
                if (toMerge != null)
                {
                    foreach (Concentration co in toMerge)
                    {
                        concs.Remove(co);
                    }
                    toMerge.Add(bc);
                    concs.Add(Merge(toMerge));
                }
                else
                {
                    concs.Add(bc);
                }
            }
            List<Concentration> partners = CreateMergeList(c, concs, radius);
            // CreateMergeList also returns c itself when c is in concs, since any member is at
            // distance zero from itself, so c is taken out of its own partner list.
            if (partners != null)
                partners.Remove(c);
            if (partners != null && partners.Count > 0)
            {
                foreach(Concentration co in partners)
                {
                    concs.Remove(co);
                }
                concs.Remove(c);
                partners.Add(c);
                // Merge keeps whichever of these is largest, so c may be emptied and replaced in
                // concs by a larger partner.
                concs.Add(Merge(partners));
            }
        }
        public static void Update(List<Concentration> concs, float range)
        {
            // Iterates a copy because each Update adds to and removes from concs, and skips any
            // concentration already absorbed by an earlier merge.
            List<Concentration> work = new List<Concentration>(concs);
            foreach (Concentration c in work)
            {
                if (concs.Contains(c))
                    Concentration.Update(c, concs, range);
            }
        }
        private bool CanJoin(MilitaryObject it, float joinRad)
        {
            Vector3 tocheck = it.Pos3;
            Vector3 d = tocheck - Center;
            // Provided Radius covers all members, an object farther than Radius plus joinRad from
            // the centre cannot be within joinRad of any member, so the member scan is skipped.
            // Squared lengths avoid a square root per member.
            if (d.Length() > Radius + joinRad)
            {
                return false;
            }
            float len2 = joinRad * joinRad;
            foreach (MilitaryObject mo in Members)
            {
                if ((mo.Pos3 - tocheck).LengthSquared() <= len2)
                    return true;
            }
            return false;
        }

        private bool CanJoin(Concentration c, float joinRad)
        {
            float dist = (Center - c.Center).Length();
            // Same early rejection using both spheres; otherwise c can join if any one of its
            // members could join this concentration.
            if (dist > Radius + c.Radius + joinRad)
            {
                return false;
            }
            foreach (MilitaryObject mo in c.Members)
            {
                if (CanJoin(mo, joinRad))
                    return true;
            }
            return false;
        }
        private void Add(MilitaryObject it)
        {
            if (Count == 0)
            {
                Center = it.Pos3;
                Radius = 0f;
                Members.AddFirst(it);
                Count = 1;
                return;
            }
            // Running mean of positions: with Count 2 centred at the origin, adding (3,0,0) gives
            // centre (1,0,0) and radius 2. The radius only grows to cover the newcomer; Optimize
            // produces the fitted sphere.
            Center = (Center * Count + it.Pos3) / (Count + 1);
            float r = (it.Pos3 - Center).Length();
            if (r > Radius)
                Radius = r;
            Members.AddFirst(it);
            Count += 1;
        }

        private static Concentration Merge(List<Concentration> concs)
        {
            // The largest input, or the first among equals, absorbs the others. The absorbed ones
            // are left with Count zero and no members. The returned object is one of the inputs,
            // not a new one.
            Concentration mainConcentration = concs[0];
            foreach (Concentration c in concs)
            {
                if (c.Count > mainConcentration.Count)
                    mainConcentration = c;
            }
            foreach (Concentration c in concs)
            {
                if (c != mainConcentration)
                {
                    foreach (MilitaryObject o in c.Members)
                    {
                        mainConcentration.Members.AddFirst(o);
                        mainConcentration.Count += 1;
                    }
                    c.Count = 0;
                    c.Members.Clear();
                }
            }
            mainConcentration.Optimize();
            return mainConcentration;
        }
        private static List<Concentration> CreateMergeList(Concentration c,
            List<Concentration> concs, float range)
        {
            // Returns null rather than an empty list when nothing can join, and callers test for
            // null.
            List<Concentration> mergeList = null;
            foreach (Concentration bc in concs)
            {
                if (bc.CanJoin(c, range))
                {
                    if (mergeList == null)
                        mergeList = new List<Concentration>();
                    mergeList.Add(bc);
                }
            }
            return mergeList;
        }
    
    }
}
