/*
 * Moves a turtle, detects when it hits walls or other turtles, and answers queries about its
 * position, heading, distance and drawing surface. OnMoveStraight does the work for every straight
 * move. TurtleMoveForward, TurtleMoveTo and the coordinate setters first load turtleMoveDir and
 * then call it. It clips the move at another turtle and hands the contact to OnTurtleCollision, or
 * otherwise applies the wall mode. Wrap mode jumps to the opposite wall and recurses on the
 * leftover distance; Fence and Bounce modes pass the leftover to OnWallCollision. Position and
 * direction fields are guarded by their own lock objects, while colliding moves are serialized on
 * globalMoveSync and bounded in depth by moveCallCounter.
 */
using System;
using System.Threading;
using System.Collections.Generic;

//*******************************************************************
// Wall and turtle positions

namespace Logos
{
    public sealed partial class Workspace : IDisposable // Additions to Workspace code
    {
        #region Wall support

        // wall collision event triggers
        public void OnWallCollision(Wall.Side at, double drest, Vector3 vdir)
        {
            // The handler list is copied to a local first, so a concurrent unsubscribe cannot null
            // it between the test and the call. Once any wall handler is attached, the handlers
            // replace the built-in reflection: Bounce mode reflects via ReflectOnWall2D only when
            // nobody listens, and in every other mode the leftover distance drdrest is simply
            // dropped.
            var ev = wallCollision;
            if (ev != null)
                ev(this, new WallCollisionEventArgs(walls[(int)at], drest, vdir));
            else if (turtleMoveMode == WallMode.Bounce)
                ReflectOnWall2D(at, drest);
        }

        #endregion

        #region Turtle collision support

        // interaction event
        public event TurtleInteractionEventHandler TurtleInteract // interactions coordinated with the collisions
        {
            add
            {
                // Lock-free subscribe. The code reads the current list, builds a combined
                // delegate, and swaps it in only if the field still holds the list it read;
                // otherwise it retries with the fresh value. This keeps a handler added
                // concurrently by another thread from being lost.
                TurtleInteractionEventHandler initialHandler, currentHandler;
                initialHandler = turtleInteraction;
                do
                {
                    currentHandler = initialHandler;
                    TurtleInteractionEventHandler val = (TurtleInteractionEventHandler)System.Delegate.Combine(currentHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange<TurtleInteractionEventHandler>(ref turtleInteraction, val, currentHandler);
                } while (initialHandler != currentHandler);
            }
            remove
            {
                TurtleInteractionEventHandler initialHandler, currentHandler;
                // Same compare-and-swap retry loop as add, but using Delegate.Remove. Removing a
                // handler that was never added leaves the list unchanged, and the loop then ends
                // after one pass.
                initialHandler = turtleInteraction;
                do
                {
                    currentHandler = initialHandler;
                    TurtleInteractionEventHandler val = (TurtleInteractionEventHandler)System.Delegate.Remove(currentHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange<TurtleInteractionEventHandler>(ref turtleInteraction, val, currentHandler);
                } while (initialHandler != currentHandler);
            }
        }

        // interactions coordinated with the collisions
        public void OnTurtleInteraction(TurtleInteractionEventArgs e)
        {
            // Raises TurtleInteract on this workspace only. When nobody is subscribed, the
            // interaction is silently ignored.
            var ev = turtleInteraction;
            if (ev != null)
                ev(this, e);
        }

        // collision event
        public event TurtleCollisionEventHandler TurtlesCollide
        {
            add
            {
                TurtleCollisionEventHandler initialHandler, currentHandler;
                initialHandler = turtleCollision;
                do
                {
                    currentHandler = initialHandler;
                    TurtleCollisionEventHandler val = (TurtleCollisionEventHandler)System.Delegate.Combine(currentHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange<TurtleCollisionEventHandler>(ref turtleCollision, val, currentHandler);
                } while (initialHandler != currentHandler);
            }
            remove
            {
                TurtleCollisionEventHandler initialHandler, currentHandler;
                initialHandler = turtleCollision;
                do
                {
                    currentHandler = initialHandler;
                    TurtleCollisionEventHandler val = (TurtleCollisionEventHandler)System.Delegate.Remove(currentHandler, value);
                    initialHandler = System.Threading.Interlocked.CompareExchange<TurtleCollisionEventHandler>(ref turtleCollision, val, currentHandler);
                } while (initialHandler != currentHandler);
            }
        }

        // collision processor
        public void OnTurtleCollision(TurtleControl other, Vector3 vdir, double tdist, double drest)
        {
            // The other turtle's workspace is locked for the whole exchange. If Lock reports
            // failure, no collision or interaction handler is called at all. The finally block is
            // entered only after a successful Lock, so Unlock is never called without a matching
            // Lock.
            if (!other.Workspace.Lock())
                return;
            try
            {

            // Default weight when no TurtlesCollide handler is attached. A handler's return value
            // replaces it and sets how strongly the two turtles act on each other.
            double weight = 1.0;

            // send off to block with appropriate rules
            var ev = turtleCollision;
            if (ev != null)
                weight = ev(this, new TurtleCollisionEventArgs(other, vdir, tdist));

            // multiple simultaneous collisions worked out with a relative weight
            other.Workspace.OnTurtleInteraction(new TurtleInteractionEventArgs(Parent.Ctrl, vdir, -weight, 0));
            // The two turtles receive opposite weights for the same direction vector vdir. The
            // other turtle gets -weight with zero leftover distance and this turtle as partner;
            // this turtle gets +weight together with the unused part of its move. For example, a
            // handler returning 0.5 sends -0.5 to the other and 0.5 here.
            OnTurtleInteraction(new TurtleInteractionEventArgs(other, vdir, weight, drest));
            }
            finally
            {
                // Released even if a handler throws, so the other workspace is never left locked
                // by this call.
                other.Workspace.Unlock();
            }
        }

        #endregion
    }
}

// move forwards or backwards
namespace Logos
{
    public sealed partial class Workspace : IDisposable // Additions to Workspace code
    {
        /// <summary>
        /// Returns a fresh copy of the current straight-move direction. This is the unit vector
        /// used by the last move, which need not equal the heading TurtleDir, for example after
        /// TurtleMoveTo or an XCor set.
        /// </summary>
        public Vector3 TurtleMoveDir
        {
            get
            {
                return new Vector3(turtleMoveDir.X, turtleMoveDir.Y, turtleMoveDir.Z);
            }
        }
        /// <summary>
        /// Only the X and Y components are returned, read under the move-direction lock.
        /// </summary>
        public LogoArray GetTurtleMoveDir()
        {
            lock (turtleMoveDir.Obj)
                return new LogoArray(turtleMoveDir.X, turtleMoveDir.Y);
        }
        // moves the turtle straight (accounting for wrapping and bouncing and fencing)
        public void OnMoveStraight(double dist)
        {
            // A zero move does nothing: it draws nothing, checks no collision and does not touch
            // the call counter.
            if (dist == 0)
                return;


            // Wrap mode calls this method again for the distance left after each wall jump. The
            // counter caps that nesting, so a move that keeps wrapping stops once it exceeds
            // maxMoveCallDepth instead of recursing without end. Every exit path below decrements
            // the counter again.
            if (moveCallCounter > maxMoveCallDepth)
                return;
            ++moveCallCounter;
          
            // residual is the part of the move left over after stopping at another turtle, and
            // drest starts as the full distance. DetectTurtleCollision shortens drest in place to
            // the distance at which contact happens.
            var residual = 0.0;
            var vdir = new Vector3();
            var drest = dist;
            var lockAquired = false;
            try
            {

            // see whether a collision will occur; but if we are allowed to collide at all
            if (Parent.Ctrl.CanCollide)
            {
                // The method appears to assume the caller holds this workspace's lock. That lock
                // is dropped while waiting for globalMoveSync and then retaken, so the global sync
                // is never awaited while holding a workspace lock. Colliding moves then detect and
                // resolve contacts one at a time. Monitor is re-entrant, so a nested wrap call
                // from this thread enters again without blocking.
                Unlock();
                Monitor.Enter(globalMoveSync);
                lockAquired = true;
                Lock();

                // A cancelled run leaves the turtle where it is. The global sync and the counter
                // are released here because this return bypasses the common exit at the end of the
                // try block.
                if (ct.IsCancellationRequested)
                {
                    Monitor.Exit(globalMoveSync);
                    --moveCallCounter;
                    return;
                }
            
            
                if (lockAquired)
                {

                    // if you will collide - then clip the distance, update turtle and return
                    var other = Parent.Ctrl.DetectTurtleCollision(ref drest);
                
                
                    // A turtle was hit. The move is shortened to the contact distance, for example
                    // dist 50 with contact at 30 moves 30 and leaves residual 20. The wall-mode
                    // processing below is skipped entirely for this move.
                    if (other != null)
                    {
                        var targetWs = other.Workspace;
                        residual = dist - drest;
                        dist = drest;

                        // The clipped move is a plain straight step. No wall checks are made for
                        // it, because contact was found before the end of the move.
                        lock (turtlePos.Obj)
                        {
                            turtlePos.X += dist * turtleMoveDir.X;
                            turtlePos.Y += dist * turtleMoveDir.Y;
                            turtlePos.Z += dist * turtleMoveDir.Z;
                        }

                        // move the turtle and the graphic representation
                        OnGrfxMoveTurn(GrfxOperation.Move);

                        // determine the line of interaction between two turtles
                        //      for now we assume spherical turtles for the interaction

                        // definition of collision
                        if (turtleRadius + targetWs.turtleRadius > 0)
                        {
                            // Both turtles have a radius, so the line of interaction runs from
                            // this turtle's centre to the other's. For example, this turtle at
                            // (0,0,0) and the other at (3,4,0) give a length of 5 and a unit vdir
                            // of (0.6,0.8,0); the length is passed on as tdist.
                            vdir.X = targetWs.turtlePos.X - turtlePos.X; // target - current turtle position
                            vdir.Y = targetWs.turtlePos.Y - turtlePos.Y;
                            vdir.Z = targetWs.turtlePos.Z - turtlePos.Z;

                            // This value is the centre distance itself, not its inverse; the next
                            // line takes the reciprocal. If both centres coincided it would be 0
                            // and the division would give infinity.
                            var invL = Math.Sqrt(vdir.X * vdir.X + vdir.Y * vdir.Y + vdir.Z * vdir.Z);
                            var invD = 1.0 / invL;

                            vdir.X *= invD; // using the invert (not divide) operation for performance gain
                            vdir.Y *= invD;
                            vdir.Z *= invD;

                            OnTurtleCollision(other, vdir, invL, residual);
                        }

                        // collision in 2D space - turtles do not have radius property - they are sprites...
                        // invL now set to 0 in this case
                        else
                        {
                            // project onto maximal value if you just have one 2D turtle
                            vdir.X = turtleMoveDir.X;
                            // With zero total radius there is no centre-to-centre line, so the
                            // interaction is taken along this turtle's own move direction and the
                            // distance passed on is 0.
                            vdir.Y = turtleMoveDir.Y;
                            vdir.Z = turtleMoveDir.Z;
                            var invL = 0.0;

                            OnTurtleCollision(other, vdir, invL, residual);
                        }
                        // Early exit for a collided move. The global sync and the counter must be
                        // released here because the shared exit code at the end is not reached.
                        Monitor.Exit(globalMoveSync);
                        --moveCallCounter;
                        return;
                    }
                }
                else
                    throw new ApplicationException("Problem with lock on the collision detection.");

            }



            // mode processor //


            if (turtleMoveMode == WallMode.Window)
            {
                // Window mode applies no wall limits: the turtle moves the full distance even if
                // it ends outside the walls.
                lock (turtlePos.Obj)
                {
                    turtlePos.X += dist * turtleMoveDir.X; // distance vector scaled by directional cosine array
                    turtlePos.Y += dist * turtleMoveDir.Y;
                    turtlePos.Z += dist * turtleMoveDir.Z;
                }
                OnGrfxMoveTurn(GrfxOperation.Move);
            }
            else
            {
                // find whether the turtle's move ends beyond the Left, Right, Top or Bottom wall, or Inside
                int msgn = Math.Sign(dist);
                // Tentative end point of the full move, used to test which walls it would cross
                // before the turtle actually moves.
                var pos = new Vector3(turtlePos.X + dist * turtleMoveDir.X,
                                       turtlePos.Y + dist * turtleMoveDir.Y,
                                       turtlePos.Z + dist * turtleMoveDir.Z);

                // walls[0] and walls[1] are compared against X (Left, Right), and walls[2] and
                // walls[3] against Y (Top, Bottom). If the end point lies beyond no wall, side
                // stays Inside and the whole move is applied.
                var side = Wall.Side.Inside;
                var dradius = 0.0;
                // In Fence and Bounce modes the turtle's edge stops at the wall, so its centre is
                // held back by the radius. In Wrap mode the radius is 0 and the centre itself
                // crosses the wall.
                if (turtleMoveMode == WallMode.Fence || turtleMoveMode == WallMode.Bounce)
                    dradius = turtleRadius;

                // Each crossing distance starts as an unreachable value with the sign of the move.
                // After multiplying by msgn, comparisons then mean "reached first" for both
                // forward (positive) and backward (negative) moves.
                var ldist = msgn * double.MaxValue;
                // The crossing distance is measured along the move direction from the current
                // position, not from the end point. For example, from x=0 moving with X component
                // 0.6 toward a right wall at 100 gives (100-0)/0.6 ≈ 166.7.
                var lx = pos.X - walls[0].Pos;
                if (lx < dradius)
                {
                    ldist = (walls[0].Pos + dradius - turtlePos.X) / turtleMoveDir.X;
                    side = Wall.Side.Left;
                }

                var rdist = msgn * double.MaxValue;
                var rx = walls[1].Pos - pos.X;
                if (rx < dradius)
                {
                    rdist = (walls[1].Pos - dradius - turtlePos.X) / turtleMoveDir.X;
                    side = Wall.Side.Right;
                }

                var tdist = msgn * double.MaxValue;
                var ty = walls[2].Pos - pos.Y;
                if (ty < dradius)
                {
                    tdist = (walls[2].Pos - dradius - turtlePos.Y) / turtleMoveDir.Y;
                    // A top or bottom crossing wins only if it is reached before both side
                    // crossings. For example, from (0,0) with direction (0.6,0.8), walls at ±100
                    // and dist 200: the right wall is reached at 166.7 and the top at 125, so side
                    // becomes Top. For dist -200 the same rule picks Bottom at -125 over Left at
                    // -166.7.
                    if (msgn * tdist < msgn * ldist && msgn * tdist < msgn * rdist)
                        side = Wall.Side.Top;
                }

                // Same rule as the top wall, with the bottom wall lying below the turtle.
                var bdist = msgn * double.MaxValue;
                var by = pos.Y - walls[3].Pos;
                if (by < dradius)
                {
                    bdist = (walls[3].Pos + dradius - turtlePos.Y) / turtleMoveDir.Y;
                    if (msgn * bdist < msgn * ldist && msgn * bdist < msgn * rdist)
                        side = Wall.Side.Bottom;
                }

                // processor for move when wall is encountered
                switch (turtleMoveMode)
                {
                    // Wrap: the turtle moves to the crossed wall, jumps with pen up to the
                    // opposite wall, and then moves the rest of the distance by calling this
                    // method again. Later crossings of the same move are found in that nested
                    // call.
                    case WallMode.Wrap:
                        switch (side)
                        {
                            case Wall.Side.Left:
                                // left wall comms done - now make clipped move and jump to right side
                                // detects if first wall comms and clips 1 dimensionally (scalar product residual) to wall

                                lock (turtlePos.Obj)
                                {
                                    // X is pinned exactly to the wall, while Y and Z advance by
                                    // the crossing distance, so the line drawn ends on the wall
                                    // itself.
                                    turtlePos.X = walls[0].Pos;
                                    turtlePos.Y += ldist * turtleMoveDir.Y;
                                    turtlePos.Z += ldist * turtleMoveDir.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);

                                // jump to right side
                                var save = TurtlePenDown;
                                // The pen is lifted for the jump so that no line is drawn across
                                // the whole field; its previous state is restored right after.
                                TurtlePenDown = false;
                                turtlePos.X = walls[1].Pos;
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                TurtlePenDown = save;

                                // What is left of the move after the crossing. It is continued
                                // only if it still points the same way, so a remainder of 0 or one
                                // that has changed sign ends the move. In the example above,
                                // 200-125 leaves 75 to travel from the bottom wall.
                                dist -= ldist;
                                if (msgn * dist > 0)
                                    OnMoveStraight(dist);
                                break;

                            case Wall.Side.Right:
                                // right wall comms done - now make clipped move and jump to left side
                                // detects if first wall comms and clips 1 dimensionally (scalar product residual) to wall

                                lock (turtlePos.Obj)
                                {
                                    turtlePos.X = walls[1].Pos;
                                    turtlePos.Y += rdist * turtleMoveDir.Y;
                                    turtlePos.Z += rdist * turtleMoveDir.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);

                                // jump to left side
                                save = TurtlePenDown;
                                TurtlePenDown = false;
                                turtlePos.X = walls[0].Pos;
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                TurtlePenDown = save;

                                dist -= rdist;
                                if (msgn * dist > 0)
                                    OnMoveStraight(dist);
                                break;

                            case Wall.Side.Top:
                                // top wall comms done - now make clipped move and jump to bottom side
                                // detects if first wall comms and clips 1 dimensionally (scalar product residual) to wall

                                lock (turtlePos.Obj)
                                {
                                    turtlePos.X += tdist * turtleMoveDir.X;
                                    turtlePos.Y = walls[2].Pos;
                                    turtlePos.Z += tdist * turtleMoveDir.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);

                                // jump to bottom side
                                save = TurtlePenDown;
                                TurtlePenDown = false;
                                turtlePos.Y = walls[3].Pos;
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                TurtlePenDown = save;

                                dist -= tdist;
                                if (msgn * dist > 0)
                                    OnMoveStraight(dist);
                                break;

                            case Wall.Side.Bottom:
                                // bottom wall comms done - now make clipped move and jump to top side
                                // detects if first wall comms and clips 1 dimensionally (scalar product residual) to wall

                                lock (turtlePos.Obj)
                                {
                                    turtlePos.X += bdist * turtleMoveDir.X;
                                    turtlePos.Y = walls[3].Pos;
                                    turtlePos.Z += bdist * turtleMoveDir.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);

                                // jump to top side
                                save = TurtlePenDown;
                                TurtlePenDown = false;
                                turtlePos.Y = walls[2].Pos;
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                TurtlePenDown = save;

                                dist -= bdist;
                                if (msgn * dist > 0)
                                    OnMoveStraight(dist);
                                break;

                            case Wall.Side.Inside:
                                // no wall clipping and wrapping comms needed by rules above - go on path...
                                lock (turtlePos.Obj)
                                {
                                    // No wall is crossed, so the precomputed end point is applied
                                    // as-is.
                                    turtlePos.X = pos.X;
                                    turtlePos.Y = pos.Y;
                                    turtlePos.Z = pos.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                break;
                        }
                        break;

                    // comms (in the Fence and Bounce cases) - the residual distance goes to the wall collision
                    case WallMode.Fence:
                    // Fence and Bounce share the clipping. The difference is only in what
                    // OnWallCollision does with the leftover distance: Bounce reflects it when no
                    // handler is attached, and Fence drops it.
                    case WallMode.Bounce:
                        switch (side)
                        {
                            case Wall.Side.Left:
                                // first wall comms and clipping scalar residual gives dist for call on new wall
                                lock (turtlePos.Obj)
                                {
                                    // The centre stops one radius inside the left wall, so the
                                    // turtle's edge just touches it.
                                    turtlePos.X = walls[0].Pos + dradius;
                                    turtlePos.Y += ldist * turtleMoveDir.Y;
                                    turtlePos.Z += ldist * turtleMoveDir.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                // vdir is the outward normal of the wall that was hit: (-1,0,0)
                                // left, (1,0,0) right, (0,1,0) top, (0,-1,0) bottom. Wall handlers
                                // receive it as the hit direction.
                                vdir.X = -1.0;
                                vdir.Y = vdir.Z = 0.0;

                                dist -= ldist;
                                // A wall event is raised only when some distance is left beyond
                                // the wall in the direction of the move. A move that ends exactly
                                // at the wall raises none.
                                if (msgn * dist > 0)
                                    OnWallCollision(side, dist, vdir);
                                break;

                            case Wall.Side.Right:
                                // first wall comms and clipping scalar residual gives dist for call on new wall
                                lock (turtlePos.Obj)
                                {
                                    turtlePos.X = walls[1].Pos - dradius;
                                    turtlePos.Y += rdist * turtleMoveDir.Y;
                                    turtlePos.Z += rdist * turtleMoveDir.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                vdir.X = 1.0;
                                vdir.Y = vdir.Z = 0.0;

                                dist -= rdist;
                                if (msgn * dist > 0)
                                    OnWallCollision(side, dist, vdir);
                                break;

                            case Wall.Side.Top:
                                // first wall comms and clipping scalar residual gives dist for call on new wall
                                lock (turtlePos.Obj)
                                {
                                    turtlePos.X += tdist * turtleMoveDir.X;
                                    turtlePos.Y = walls[2].Pos - dradius;
                                    turtlePos.Z += tdist * turtleMoveDir.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                vdir.X = vdir.Z = 0.0;
                                vdir.Y = 1.0;
                                dist -= tdist;
                                if (msgn * dist > 0)
                                    OnWallCollision(side, dist, vdir);
                                break;

                            case Wall.Side.Bottom:
                                // first wall comms and clipping scalar residual gives dist for call on new wall
                                lock (turtlePos.Obj)
                                {
                                    turtlePos.X += bdist * turtleMoveDir.X;
                                    turtlePos.Y = walls[3].Pos + dradius;
                                    turtlePos.Z += bdist * turtleMoveDir.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                vdir.X = vdir.Z = 0.0;
                                vdir.Y = -1.0;
                                dist -= bdist;
                                if (msgn * dist > 0)
                                    OnWallCollision(side, dist, vdir);
                                break;

                            case Wall.Side.Inside:
                                lock (turtlePos.Obj)
                                {
                                    turtlePos.X = pos.X;
                                    turtlePos.Y = pos.Y;
                                    turtlePos.Z = pos.Z;
                                }
                                OnGrfxMoveTurn(GrfxOperation.Move);
                                break;
                        }
                        break;
                }
            }

            // Normal exit: the global sync is released only if it was taken, that is only for
            // turtles that can collide.
            if(lockAquired)
                Monitor.Exit(globalMoveSync);
            --moveCallCounter;
            }
            catch
            {
                // On any exception the same cleanup runs before rethrowing, so a failed move
                // neither keeps the global sync nor leaves the depth counter raised.
                if (lockAquired)
                    Monitor.Exit(globalMoveSync);
                --moveCallCounter;
                throw;
            }
        }
        /// <summary>
        /// The copy is built from X and Y only, read together under the position lock.
        /// </summary>
        public Vector3 TurtlePos
        {
            get
            {
                lock (turtlePos.Obj)
                    return new Vector3(turtlePos.X, turtlePos.Y);
            }
        }
        /// <summary>
        /// Two-element Logo array [X Y] of the current position, read under the position lock.
        /// </summary>
        public LogoArray GetTurtlePos()
        {
            lock (turtlePos.Obj)
                return new LogoArray(turtlePos.X, turtlePos.Y);
        }
        /// <summary>
        /// Setting a coordinate does not teleport the turtle; it becomes a straight move along that
        /// axis, so walls, pen and collisions apply. The heading TurtleDir is left unchanged.
        /// </summary>
        public double TurtleXCor
        {
            get { return turtlePos.X; }
            set
            {
                // For example, X=10 set to 4 gives dist -6. The move direction becomes (-1,0,0)
                // and the turtle moves 6 along it, which can stop short at a wall or another
                // turtle.
                double dist = value - turtlePos.X; // distance to trigger wall and collision processing
                if (dist != 0.0)
                {
                    lock (turtleMoveDir.Obj)
                    {
                        turtleMoveDir.X = Math.Sign(dist);
                        turtleMoveDir.Y = turtleMoveDir.Z = 0;
                    }
                    // move the turtle and the graphic representation
                    OnMoveStraight(Math.Abs(dist));
                }
            }
        }
        /// <summary>
        /// Same axis-move scheme as TurtleXCor, along Y.
        /// </summary>
        public double TurtleYCor
        {
            get { return turtlePos.Y; }
            set
            {
                double dist = value - turtlePos.Y; // distance to trigger wall and collision processing
                if (dist != 0.0)
                {
                    lock (turtleMoveDir.Obj)
                    {
                        turtleMoveDir.X = turtleMoveDir.Z = 0;
                        turtleMoveDir.Y = Math.Sign(dist);
                    }
                    // move the turtle and the graphic representation
                    OnMoveStraight(Math.Abs(dist));
                }
            }
        }
        /// <summary>
        /// Same axis-move scheme as TurtleXCor, along Z.
        /// </summary>
        public double TurtleZCor
        {
            get { return turtlePos.Z; }
            set
            {
                double dist = value - turtlePos.Z; // distance to trigger wall and collision processing
                if (dist != 0.0)
                {
                    lock (turtleMoveDir.Obj)
                    {
                        turtleMoveDir.X = turtleMoveDir.Y = 0;
                        turtleMoveDir.Z = Math.Sign(dist);
                    }
                    // move the turtle and the graphic representation
                    OnMoveStraight(Math.Abs(dist));
                }
            }
        }

        // primitive collision detection
        // returns if other turtle is on the line of direction given
        //      also calculates the directed distance from this turtle to the other
        public bool TurtleOnDir(Workspace other, ref double dist)
        {
            // Ray-sphere test. The code solves |d + t·m|² = (r1+r2)² for t, where d is this
            // position minus the other's and m is the unit move direction. This reduces to t² +
            // 2t(m·d) + |d|² - rad² = 0.
            double dx = turtlePos.X - other.turtlePos.X;
            double dy = turtlePos.Y - other.turtlePos.Y;
            double dz = turtlePos.Z - other.turtlePos.Z;

            double det = dx * dx + dy * dy + dz * dz;
            double dot = turtleMoveDir.X * dx + turtleMoveDir.Y * dy + turtleMoveDir.Z * dz;
            double rad = turtleRadius + other.turtleRadius;

            // A negative discriminant means the line of motion passes farther than the sum of the
            // radii from the other turtle, so no contact is possible.
            double disc = dot * dot - det + rad * rad;
            if (disc >= 0) // some solution exists
            {
                disc = Math.Sqrt(disc); // sqrt argument > 0
                // The two roots, mind ≤ maxd, are the signed move distances at which the turtles
                // first and last touch. For example, this turtle at the origin moving +X toward
                // another at (10,0,0) with radius 1 each gives roots 8 and 12.
                var mind = -dot - disc; // forward solution
                var maxd = -dot + disc; // backward solution

                // A forward move counts only if both roots are non-negative, meaning the other
                // turtle is wholly ahead. The nearer root 8 is taken if it is shorter than dist:
                // dist 20 becomes 8 and returns true, while dist 5 returns false. Already
                // overlapping turtles give roots of opposite sign and are not reported.
                if (dist > 0)
                {
                    if (mind >= 0 && maxd >= 0) // invalid case when physical impossibility mind<0 and maxd<0
                    {
                        if (mind <= maxd && mind < dist) // closest intersection or this point is further away
                        {
                            dist = mind;
                            return true;
                        }
                        if (maxd < dist)
                        {
                            dist = maxd;
                            return true;
                        }
                    }
                }
                else if (dist < 0)
                {
                    // A backward move needs both roots at or below zero. The root nearer zero is
                    // maxd, which is used when the move reaches it. A dist of exactly 0 matches
                    // neither branch and returns false.
                    if (mind <= 0 && maxd <= 0)
                    {
                        if (mind >= maxd && mind > dist) // closest intersection or this point is further away
                        {
                            dist = mind;
                            return true;
                        }
                        if (maxd > dist)
                        {
                            dist = maxd;
                            return true;
                        }
                    }
                }
            }
            // dist is changed only when true is returned; otherwise the caller's value is left as
            // it was.
            return false;
        }

        /// <summary>
        /// Planar distance in X and Y only; Z is ignored.
        /// </summary>
        public double TurtleDistance(Vector2 p)
        {
            lock (turtlePos.Obj)
            {
                double dx = p.X - turtlePos.X;
                double dy = p.Y - turtlePos.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }
        public double TurtleDistance(Workspace other)
        {
            // The other turtle's position is read under its own lock and this one's under this
            // lock. The two locks are never held together, so the result may mix positions read at
            // slightly different moments.
            var pos = other.TurtlePos;
            double dx, dy;

            lock (turtlePos.Obj)
            {
                dx = pos.X - turtlePos.X;
                dy = pos.Y - turtlePos.Y;
            }

            return Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Accepts [x y] or [x z y]-style three-element lists; a two-element list uses z=0. Unlike
        /// the other overloads the distance is 3D, so with a two-element list a turtle at Z≠0 still
        /// counts its Z offset.
        /// </summary>
        public double TurtleDistance(ILogoRCollection pos)
        {
            double x, y, z = 0;

            try
            {
                if (pos.Count == 2)
                {
                    x = pos.ItemAsDouble(0);
                    y = pos.ItemAsDouble(1);
                }
                else if (pos.Count == 3)
                {
                    x = pos.ItemAsDouble(0);
                    y = pos.ItemAsDouble(1);
                    z = pos.ItemAsDouble(2);
                }
                else
                {
                    // The length error is thrown inside the try, so the catch below rewraps it
                    // with the same message. Any conversion error from ItemAsDouble is reported
                    // the same way.
                    Error = string.Format(ParserMessages.CollectionLengthError, "2-3");
                    throw new LogoRunException(Error, null);
                }
            }
            catch (System.Exception ex)
            {
                // The message is stored in Error before throwing, for code that reads Error after
                // the call.
                Error = ex.Message;
                throw new LogoRunException(Error, null);
            }

            var dx = x - turtlePos.X;
            var dy = y - turtlePos.Y;
            var dz = z - turtlePos.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Fresh copy of the heading unit vector. Its X is the sine and its Y the cosine of the 2D
        /// heading.
        /// </summary>
        public Vector3 TurtleDir
        {
            get { return new Vector3(turtleDir.X, turtleDir.Y, turtleDir.Z); }
        }
        public LogoArray GetTurtleDir()
        {
            lock (turtleDir.Obj)
                return new LogoArray(turtleDir.X, turtleDir.Y);
        }
        #region this turtle heading
        /// <summary>
        /// Maps any angle in degrees into (-180, 180] and refreshes the radian copy. C#'s % keeps
        /// the sign of its left operand, hence the ≤0 correction. For example, 270 gives
        /// 450%360=90, then -90; -190 gives -10 → 350 → 170; -180 gives 0 → 360 → 180.
        /// </summary>
        private void NormalizeHeading()
        {
            turtleHeading2DDeg = (turtleHeading2DDeg + 180) % 360; // restrict domain to principal angles
            if (turtleHeading2DDeg <= 0)
                turtleHeading2DDeg += 360; // correct negative angles into domain
            turtleHeading2DDeg -= 180; // conventional nautical angular normal
            turtleHeading2DRad = scaleToRad*turtleHeading2DDeg;
        }
        /// <summary>
        /// Rebuilds the heading from direction cosines. Acos of the Y component gives 0 to 180
        /// degrees measured from +Y, and the sign comes from X, so heading 0 points along +Y and
        /// positive angles turn toward +X.
        /// </summary>
        private void SetTurtleHeading2D(double cosx, double cosy)
        {
            turtleHeading2DDeg = scaleToDeg * Math.Acos(cosy);
            if (cosx < 0)
                turtleHeading2DDeg = -turtleHeading2DDeg;

            NormalizeHeading();
        }
        /// <summary>
        /// Setting the heading only rewrites the X and Y of the direction; Z is left as it is. A
        /// turn is then drawn.
        /// </summary>
        public double TurtleHeading2DDeg
        {
            get { return turtleHeading2DDeg; }
            set
            {
                // required by 3D turtles - normed (and transformation output observable) if used alone also
                lock (turtleDir.Obj)
                {
                    turtleHeading2DDeg = value;
                    NormalizeHeading();
                    turtleDir.X = Math.Sin(turtleHeading2DRad);
                    turtleDir.Y = Math.Cos(turtleHeading2DRad);
                }

                OnGrfxMoveTurn(GrfxOperation.Turn);
            }
        }
        /// <summary>
        /// Negative radii are clamped to 0. When both turtles in a contact have radius 0, the
        /// collision uses the 2D branch of OnMoveStraight.
        /// </summary>
        public double TurtleRadius
        {
            get { return turtleRadius; }
            set
            {
                if (value >= 0)
                    turtleRadius = value;
                else
                    turtleRadius = 0;
            }
        }
        #endregion

        // move forwards or backwards
        public void TurtleMoveForward(double dist)
        {
            // The heading is copied into the move direction. A negative dist moves backward
            // because OnMoveStraight works with its sign.
            if (dist != 0.0)
            {
                lock (turtleMoveDir.Obj)
                {
                    turtleMoveDir.X = turtleDir.X;
                    turtleMoveDir.Y = turtleDir.Y;
                    turtleMoveDir.Z = turtleDir.Z;
                }

                OnMoveStraight(dist);       // move the turtle and the graphic representation
            }
        }

        // move to a position
        public void TurtleMoveTo(double x, double y, double z = 0.0)
        {
            // Moves in a straight line to the point along the unit vector toward it, for example
            // from (0,0,0) to (3,4) with direction (0.6,0.8,0) and length 5. The heading is not
            // changed, and the move may stop early at a wall or turtle.
            double dx = x - turtlePos.X; 
            double dy = y - turtlePos.Y; 
            double dz = z - turtlePos.Z;
            double norm = Math.Sqrt(dx * dx + dy * dy + dz * dz); //find magnitude of travel
            if (norm > 0)
            {
                double inv = 1.0 / norm; //invert to calculate ratio's of directional cosines rather than norm divisions
                lock (turtleMoveDir.Obj)
                {
                    turtleMoveDir.X = inv * dx;
                    turtleMoveDir.Y = inv * dy;
                    turtleMoveDir.Z = inv * dz;
                }
                OnMoveStraight(norm);
            }
        }

        // 2D get direction to a position
        public double TurtleHeadingTowards2D(double x, double y)
        {
            // If the target is the turtle's own position, the current heading is returned
            // unchanged.
            double dx, dy;
            double heading2D;

            lock (turtlePos.Obj)
            {
                dx = x - turtlePos.X;
                dy = y - turtlePos.Y;
                heading2D = turtleHeading2DDeg;
            }

            double magsq = dx * dx + dy * dy;

            if (magsq > 0) // if not same place
            {
                double inv = 1.0 / Math.Sqrt(magsq);
                dx *= inv;
                dy *= inv;

                // Acos of the normalized Y difference gives the angle from +Y in [0,180]. Targets
                // to the left (dx<0) get the negated angle: due west, dx=-1 and dy=0, gives 90 and
                // then -90.
                heading2D = scaleToDeg * Math.Acos(dy);
                if (dx >= 0)
                    heading2D = (heading2D + 180) % 360 - 180; // conventional angles
                else
                    heading2D = 180 - (heading2D + 180) % 360;

                // Straight down gives -180 through the first branch. It is mapped to 180 so the
                // result stays in (-180, 180] like NormalizeHeading.
                if (heading2D == -180.0)
                    heading2D = 180.0; //correct ray to domain side case
            }
            return heading2D;
        }

        // draw a line
        public void TurtleDrawLine(double x0, double y0, double x1, double y1)
        {
            OnDrawLine(x0, y0, x1, y1);
        }

        // draw an arc
        public void TurtleDrawArc(double angle, double radius)
        {
            // Draws an arc centred on the turtle itself, starting 90 degrees left of the heading.
            // The turtle does not move or turn.
            OnGrfxArcDraw(ArcMode.Center, turtleHeading2DDeg - 90, angle, radius, new Vector3(turtlePos));
        }

        public void TurtleArcRight2D(double angle, double radius)
        {
            // The arc centre lies radius units to the right of the heading, along (dir.Y, -dir.X).
            // It is computed before the locks are taken.
            var apos = new Vector3(turtlePos.X + turtleDir.Y * radius, turtlePos.Y - turtleDir.X * radius, 0.0);
            double heading;

            lock (turtlePos.Obj)
            lock (turtleDir.Obj)
            {
                // The start angle is the direction from the centre back to the turtle, which is
                // the heading minus 180.
                heading = turtleHeading2DDeg - 180;
                turtleHeading2DDeg += angle;

                NormalizeHeading();

                turtleDir.X = Math.Sin(turtleHeading2DRad);
                turtleDir.Y = Math.Cos(turtleHeading2DRad);

                // The turtle is placed back on the circle for the new heading. For example, from
                // (0,0) heading 0 with radius 10 and angle 90: centre (10,0), new heading 90, end
                // point (10,10).
                turtlePos.X = apos.X - radius * turtleDir.Y;
                turtlePos.Y = apos.Y + radius * turtleDir.X;

                OnGrfxArcDraw(ArcMode.Right, heading, angle, radius, apos);
            }
        }

        public void TurtleArcLeft2D(double angle, double radius)
        {
            // Mirror of the right arc: the centre is radius units to the left, along (-dir.Y,
            // dir.X), and the heading decreases by angle.
            var aoffs = new Vector3(turtlePos.X - turtleDir.Y * radius, turtlePos.Y + turtleDir.X * radius, 0.0);
            double heading;

            lock (turtlePos.Obj)
            lock (turtleDir.Obj)
            {
                heading = turtleHeading2DDeg;
                turtleHeading2DDeg -= angle;

                NormalizeHeading();

                turtleDir.X = Math.Sin(turtleHeading2DRad);
                turtleDir.Y = Math.Cos(turtleHeading2DRad);

                // Sine and cosine already form a unit vector, so this rescale only evens out
                // rounding. The right-turn arc does not do it.
                var invL = 1.0 / Math.Sqrt(turtleDir.X * turtleDir.X + turtleDir.Y * turtleDir.Y); // just in case..
                turtleDir.X *= invL;
                turtleDir.Y *= invL;

                // For example, from (0,0) heading 0 with radius 10 and angle 90: centre (-10,0),
                // new heading -90, end point (-10,10).
                turtlePos.X = aoffs.X + radius * turtleDir.Y;
                turtlePos.Y = aoffs.Y - radius * turtleDir.X;

                // The arc is passed the original heading and a negative sweep, so the graphics
                // layer draws it counterclockwise from where the turtle started.
                OnGrfxArcDraw(ArcMode.Left, heading, -angle, radius, aoffs);
            }
        }

        // background color
        public LogoColor TurtleBkgColor
        {
            get { return turtleBkgColor; }
            set
            {
                turtleBkgColor = value;
                // Changing the background colour immediately asks the graphics layer to repaint
                // the background.
                OnGrfxBkgChange(BkgMode.Color);
            }
        }
        public void TurtleCleanGrfx() { OnGrfxOutput(GrfxOperation.Clean); }
        public LogoArray GetPoint(Vector3 pos)
        {
            // Without a graphics target the colour is reported as black rather than failing.
            LogoColor color = (GrfxTarget != null) ? GrfxTarget.GetPoint(this, pos) : LogoColor.Black;
            return color.ToLogoArray();
        }
        public LogoArray GetPoint(double x, double y) { return GetPoint(new Vector3(x, y)); }
        public LogoArray GetPoint(double x, double y, double z) { return GetPoint(new Vector3(x, y, z)); }
        public LogoArray GetPoint() { return GetPoint(new Vector3(turtlePos)); }
        /// <summary>
        /// The colour value is converted together with alpha and set at the turtle's current
        /// position; the turtle does not move.
        /// </summary>
        public void SetPoint(object c, double alpha, bool blend = false)
        {
            OnGrfxSetPoint(TurtleColors.FromResult(c, alpha), turtlePos.X, turtlePos.Y, turtlePos.Z, blend);
        }
        public void SetPoint(object c, double alpha, double x, double y, bool blend = false)
        {
            // This overload passes only x and y to the graphics layer.
            OnGrfxSetPoint(TurtleColors.FromResult(c, alpha), x, y, blend);
        }
        public void SetPoint(object c, double alpha, double x, double y, double z, bool blend = false)
        {
            OnGrfxSetPoint(TurtleColors.FromResult(c, alpha), x, y, z, blend);
        }

        // pixel operations - effectively infinite canvas painting method to reduce many thread dependencies
        public LogoImage GetImage(Vector3 p0, Vector3 p1) { return (GrfxTarget != null) ? GrfxTarget.GetImage(this, p0, p1) : new LogoImage(17, 17, 0); }
        /// <summary>
        /// Stamps the image at the turtle's current position.
        /// </summary>
        public void StampImage(LogoImage img, double alpha) { OnGrfxStampImage(img, alpha, turtlePos.X, turtlePos.Y, turtlePos.Z); }
        public void StampImage(LogoImage img, double alpha, double x, double y) { OnGrfxStampImage(img, alpha, x, y); }
        public void StampImage(LogoImage img, double alpha, double x, double y, double z) { OnGrfxStampImage(img, alpha, x, y, z); }
        /// <summary>
        /// The heading is rounded to whole degrees before the image is requested. Without a
        /// graphics target a new fixed-size image is returned, as GetImage does.
        /// </summary>
        public LogoImage GetTurtleImage(double heading) { return (GrfxTarget != null) ? GrfxTarget.GetTurtleImage(this, (int)Math.Round(heading)) : new LogoImage(17, 17, 0); }
    }
}
