/*
 * A state machine for one charge attack, driven each frame by its caller. Detect moves from
 * roaming to turning, Aligned starts a windup, and AdvanceWindup reports readiness once the windup
 * time has passed and the dialogue flag is set. BeginCharge fixes a unit direction. After that,
 * each frame the caller asks RequestedStep how far to move, moves, and reports the real distance
 * to CommitMovement, which ends the charge in turning or falling. Falling leads to Dead through
 * EnvironmentalDeath, or to Repositioning through Land.
 */
using System;
using System.Collections.Generic; namespace JunkerQueenMod {
public sealed class ChargeState
{ public enum Phase { Roaming,Turning,Windup,Charging,Repositioning,Falling,Dead }
  public Phase Current{get;private set;}=Phase.Roaming;
  public float Speed=35.7f,MaximumDistance=25f,WindupSeconds=1f;
  public float DirectionX{get;private set;}
  public float DirectionZ{get;private set;}
  public float DistanceTravelled{get;private set;}
  float windupElapsed; bool chargeReady; readonly HashSet<ulong> hitPlayers=new HashSet<ulong>();
  public bool AttackCommitted{get{return Current==Phase.Windup||Current==Phase.Charging;}}
  public uint Sequence{get;private set;}
  public void Detect(){if(Current==Phase.Roaming)Current=Phase.Turning;}
  /// <summary>
  /// Clears the timer and readiness so nothing from an earlier windup carries over.
  /// </summary>
  public void Aligned(){if(Current!=Phase.Turning)return;windupElapsed=0f;chargeReady=false;Current=Phase.Windup;}
  public bool AdvanceWindup(float delta,bool ultimateDialogueFinished)
  { ValidateDelta(delta);
    if(Current!=Phase.Windup)return false;
    windupElapsed+=delta;
    // The timer keeps running, so with WindupSeconds 1 and three 0.4 steps it reaches 1.2 and is
    // ready the moment the dialogue flag turns true; a negative WindupSeconds counts as zero.
    chargeReady=windupElapsed>=Math.Max(0f,WindupSeconds)&&ultimateDialogueFinished;
    return chargeReady;
  }
  public bool BeginCharge(float x,float z,float targetX,float targetZ)
  { if(Current!=Phase.Windup||!chargeReady)return false;
    float dx=targetX-x,dz=targetZ-z;
    float magnitude=(float)Math.Sqrt(dx*dx+dz*dz);
    // A target closer than 0.001 horizontally has no usable direction, so the state stays in
    // Windup and the caller may retry.
    if(float.IsNaN(magnitude)||float.IsInfinity(magnitude)||magnitude<.001f)return false;
    // Each new charge empties the hit set, so every player can be hit once again, and bumps
    // Sequence so callers can tell charges apart.
    DirectionX=dx/magnitude;DirectionZ=dz/magnitude;DistanceTravelled=0f;hitPlayers.Clear();Sequence++;
    Current=Phase.Charging;return true;
  }
  /// <summary>
  /// With Speed 35.7, delta 0.1 and 23 of 25 units travelled, the step is min(3.57, 2) = 2. Outside
  /// Charging the step is 0.
  /// </summary>
  public float RequestedStep(float delta) { ValidateDelta(delta);return Current==Phase.Charging?Math.Min(Math.Max(0f,Speed)*delta,Math.Max(0f,MaximumDistance-DistanceTravelled)):0f; }
  public void CommitMovement(float actualDistance,bool blocked,bool supported)
  { if(Current!=Phase.Charging)return;
    if(float.IsNaN(actualDistance)||float.IsInfinity(actualDistance)||actualDistance<0f)throw new ArgumentOutOfRangeException("actualDistance");
    DistanceTravelled=Math.Min(MaximumDistance,DistanceTravelled+actualDistance);
    // Lost support is checked first, so a blocked step over a drop still falls.
    if(!supported) Current=Phase.Falling; else if(blocked||DistanceTravelled>=MaximumDistance) Current=Phase.Turning;
  } public bool AcceptPlayerHit(ulong playerId){return Current==Phase.Charging&&hitPlayers.Add(playerId);}
  public void LoseTarget(){if(Current==Phase.Turning)Current=Phase.Roaming;}
  public bool EnvironmentalDeath(){ if(Current!=Phase.Falling)return false;Current=Phase.Dead;return true; }
  public void Land(){if(Current==Phase.Falling)Current=Phase.Repositioning;}
  public void BeginFalling(){ if(Current!=Phase.Dead)Current=Phase.Falling; }
  /// <summary>
  /// Repositioning never interrupts a fall or revives a dead Queen.
  /// </summary>
  public void BeginRepositioning(){ if(Current!=Phase.Dead&&Current!=Phase.Falling)Current=Phase.Repositioning; }
  public void FinishRepositioning(bool hasTarget){if(Current==Phase.Repositioning)Current=hasTarget?Phase.Turning:Phase.Roaming;}
  static void ValidateDelta(float delta){if(float.IsNaN(delta)||float.IsInfinity(delta)||delta<0f)throw new ArgumentOutOfRangeException("delta");}
} }
