/*
 * Runs a fixed-tick air combat simulation of one player aircraft against enemies, with optional
 * friendly aircraft, airfields, AA guns, balloons, ground targets and bombs, under wind, gusts,
 * cloud, mist, lightning and storm cells. Begin clears the per-run state and places the aircraft.
 * Each Step then runs weather, pair-lead rotation, pilot steering and flight for every aircraft,
 * followed by collisions, projectiles, bombs, AA guns, balloons, arena flak, the mission and
 * outcome resolution. Every stage reports what happened through Emit or Raise into the shared
 * events list. Step clears that list first, so callers must read it after each Step. Per-aircraft
 * state lives in arrays indexed by aircraft id, which ties every id to the range below
 * MaxAircraft.
 */
using System;
using System.Collections.Generic;
namespace Barnstormer.Flight {
	public sealed class DuelSim {
		/// <summary>
		/// Serves both as the player's id and as the team number shared by the player and friendly
		/// aircraft.
		/// </summary>
		public const int PlayerId = 0;
		public const int EnemyId = 1;
		/// <summary>
		/// AddEnemy numbers enemies EnemyId plus their count, so the second enemy added gets this
		/// id.
		/// </summary>
		public const int Enemy2Id = 2;

		public const float FixedDt = 0.01f;
		public const float PlanarDamageScale = 0.5f;
		public const float FlashSeconds = 0.33f;
		/// <summary>
		/// Friendly ids start here, which keeps them apart from enemy ids 1 upward while there are
		/// no more than seven enemies.
		/// </summary>
		public const int FriendIdBase = 8;
		/// <summary>
		/// Sizes the flak and gust arrays, which are indexed by aircraft id, so every id must be
		/// below this; friends can therefore use ids 8 to 15.
		/// </summary>
		public const int MaxAircraft = 16;
		/// <summary>
		/// Capsule radii used by Touch for the wing and fuselage segments; Rod trims the same
		/// amounts off each segment end so the rounded ends reach the full span and length.
		/// </summary>
		public const float WingThickness = 0.9f;
		public const float BodyThickness = 0.55f;
		/// <summary>
		/// Contact that touches only wings and has a relative speed below this is a clip that
		/// damages; any other contact destroys both aircraft.
		/// </summary>
		public const float ClipSpeed = 25f;
		/// <summary>
		/// Fraction of the spec airframe health removed per clip, so two clips remove 110% of that
		/// value.
		/// </summary>
		public const float ClipDamage = 0.55f;
		public const float AvoidMiss = 16f;
		/// <summary>
		/// Look-ahead used by KeepClear when the closing speed is above AvoidHeadOnSpeed; the 3600
		/// there is that speed squared.
		/// </summary>
		public const float AvoidSecondsHeadOn = 1.2f;
		public const float AvoidSecondsOvertaking = 0.7f;
		public const float AvoidHeadOnSpeed = 60f;
		/// <summary>
		/// Below this height above ground, KeepClear forces its escape direction to climb.
		/// </summary>
		public const float AvoidNoDiveBelow = 250f;
		/// <summary>
		/// StepPair uses the matching literals 9 and 25f for the minimum time in the lead role and
		/// the health loss that counts as hurt.
		/// </summary>
		public const float PairMinLead = 9f;
		public const float PairHurt = 25f;
		/// <summary>
		/// Landing limits for sink rate, bank, nose-down and nose-up pitch, sideways drift, and
		/// airspeed as a multiple of stall speed; at or within all of them an arrival has zero
		/// severity.
		/// </summary>
		public const float LandMaxSink = 3.2f;
		public const float LandMaxBankDeg = 12f;
		public const float LandMaxNoseDownDeg = 4f;
		public const float LandMaxNoseUpDeg = 18f;
		public const float LandMaxDrift = 6f;
		public const float LandMaxSpeedFactor = 1.75f;
		/// <summary>
		/// Multiplier that tightens the sink, bank and drift limits for aircraft with fullModel
		/// set; their airspeed limit uses FullModelLandSpeedFactor instead.
		/// </summary>
		public const float FullModelLanding = 0.7f;
		public const float FullModelLandSpeedFactor = 1.5f;
		/// <summary>
		/// Values at which each landing measure reaches severity 1 in JudgeArrival, the point where
		/// a wreck becomes a crash.
		/// </summary>
		public const float WreckMaxSink = 7.5f;
		public const float WreckMaxBankDeg = 40f;
		public const float WreckMaxNoseDownDeg = 25f;
		public const float WreckMaxNoseUpDeg = 35f;
		public const float WreckMaxSpeedFactor = 2.4f;
		public const float WreckMaxDrift = 15f;
		/// <summary>
		/// A graded aircraft rolling off-field faster than this multiple of stall speed wrecks.
		/// </summary>
		public const float NoseOverSpeedFactor = 1.4f;
		/// <summary>
		/// Severity given to a nose-over on smooth off-field ground, and added by JudgeArrival when
		/// the ground is not Landable.
		/// </summary>
		public const float SteepGround = 0.3f;

		/// <summary>
		/// Indexes the list directly; the constructor always adds one enemy, so the list is never
		/// empty.
		/// </summary>
		public Aircraft enemy => enemies[0];
		public Aircraft enemy2 => enemies.Count > 1 ? enemies[1] : null;

		public IPilot enemyPilot { get => enemy.pilot; set => enemy.pilot = value; }
		/// <summary>
		/// The setter does nothing when there is no second enemy.
		/// </summary>
		public IPilot enemy2Pilot { get => enemy2?.pilot; set { if (enemy2 != null) enemy2.pilot = value; } }

		public IPilot playerPilot { get => player.pilot; set => player.pilot = value; }
		/// <summary>
		/// True while at least one AA shell aimed at the player is still in flight; StepGuns
		/// recounts this every tick.
		/// </summary>
		public bool ArchieOnPlayer => _shellsAtPlayer > 0;

		public readonly Aircraft player;
		public readonly List<Aircraft> enemies = new List<Aircraft>( 4 );
		public readonly List<Aircraft> friends = new List<Aircraft>( 3 );
		/// <summary>
		/// Holds the player, enemies and friends in the order they were added; collisions, damage,
		/// rear gunners and targeting all scan this list.
		/// </summary>
		public readonly List<Aircraft> all = new List<Aircraft>( 8 );
		public readonly List<Airfield> airfields = new List<Airfield>();
		public readonly List<AAGun> guns = new List<AAGun>();
		public readonly List<Balloon> balloons = new List<Balloon>();
		public readonly List<GroundTarget> targets = new List<GroundTarget>();
		public readonly List<Bomb> bombs = new List<Bomb>();
		/// <summary>
		/// Enables the escalating flak that StepFlak fires at aircraft outside the arena radius.
		/// </summary>
		public bool arenaFlak = true;
		public bool pairTactics = true;
		private int _shellsAtPlayer;
		/// <summary>
		/// One cooldown for the whole simulation, shared by every aircraft that drops bombs.
		/// </summary>
		private float _bombCooldown;
		/// <summary>
		/// AA shells in flight, each counting down to its burst at a predicted point.
		/// </summary>
		private readonly List<Shell> _shells = new List<Shell>();
		public ITerrain terrain = new FlatTerrain( 0 );
		public IGround ground;
		public Weather weather = new Weather();
		public ICloudField clouds;
		public readonly List<Projectile> projectiles = new List<Projectile>( 256 );
		public readonly List<SimEvent> events = new List<SimEvent>( 64 );
		/// <summary>
		/// Drives lightning, gusts, aircraft guns, rear gunners, fire chances and arena flak;
		/// gunRng is a separate stream for AA guns, built from the same seed.
		/// </summary>
		public readonly SimRandom rng;
		public readonly SimRandom gunRng;
		public float time;
		public DuelOutcome outcome;
		public float timeLimit = 240;
		public float arenaRadius = 3500;
		public Vec3 arenaCentre;
		public bool planar;
		public float victoryDelay = 3;
		public bool rulesEnabled = true;
		public float startAltitude = 1500;
		/// <summary>
		/// A negative value means the enemies are not all destroyed yet; otherwise it holds the
		/// time that first became true, which starts the victoryDelay count.
		/// </summary>
		private float _enemyDownTime = -1;
		public bool pairBothAttack;
		public MissionRun mission;
		/// <summary>
		/// The delegate is built once in the constructor and reused, so passing it to StepGuns
		/// every tick creates no new delegate.
		/// </summary>
		private readonly Action<Aircraft, Vec3, Vec3, bool> _spawn;
		/// <summary>
		/// Seconds left of a lightning flash; while it is positive, CanSee lets every aircraft see
		/// every other.
		/// </summary>
		private float _flash;
		private float _lightningTimer;
		/// <summary>
		/// Indexed by aircraft id: time to the next arena flak burst, seconds spent outside the
		/// arena, and each aircraft's current gust.
		/// </summary>
		private readonly float[] _flakTimer = new float[MaxAircraft];
		private readonly float[] _flakExposure = new float[MaxAircraft];
		private readonly Vec3[] _gust = new Vec3[MaxAircraft];
		/// <summary>
		/// Id of the enemy leading the pair attack, with the time it has led, the time it has spent
		/// disengaged, and its combined health when it took the lead.
		/// </summary>
		private int _lead = 1;
		private float _leadTime, _leadAwayTime, _leadHealth;
		public bool keepClear = true;
		/// <summary>
		/// Maps an unordered pair of aircraft ids to the time of their last clip, which limits
		/// clips to one per pair per second.
		/// </summary>
		private readonly Dictionary<long, float> _lastClip = new Dictionary<long, float>();

		/// <summary>
		/// The player is created and added first with id 0. Enemies follow with ids from 1 upward,
		/// and both random streams come from seed, so a run repeats exactly for the same seed and
		/// inputs.
		/// </summary>
		public DuelSim( AircraftSpec playerSpec, AircraftSpec enemySpec, uint seed = 1, AircraftSpec secondEnemySpec = null ) {
			player = new Aircraft( playerSpec, 0 ) { team = DuelSim.PlayerId, gradedArrivals = true };
			all.Add( player );
			AddEnemy( enemySpec );
			if (secondEnemySpec != null) AddEnemy( secondEnemySpec );
			rng = new SimRandom( seed );
			gunRng = new SimRandom( seed * 2654435761u + 97 );
			_spawn = SpawnProjectile;
		}

		public Aircraft AddEnemy( AircraftSpec spec ) {
			// The team number 1 matches EnemyId, so every enemy is on the opposing team to the
			// player and friends.
			Aircraft craft = new Aircraft( spec, DuelSim.EnemyId + enemies.Count ) { team = 1 };
			enemies.Add( craft );
			all.Add( craft );
			return craft;
		}

		public Aircraft AddFriend( AircraftSpec spec ) {
			Aircraft craft = new Aircraft( spec, DuelSim.FriendIdBase + friends.Count ) { team = DuelSim.PlayerId };
			friends.Add( craft );
			all.Add( craft );
			return craft;
		}

		/// <summary>
		/// Scans the list linearly. For an id that no aircraft has, it falls back to the first
		/// enemy, or to the player when the id is 0, so it never returns null.
		/// </summary>
		public Aircraft Get( int id ) {
			for (int i = 0; i < all.Count; i++) if (all[ i ].id == id) return all[ i ];
			return id != PlayerId ? enemy : player;
		}

		/// <summary>
		/// For an enemy-team aircraft this gives its quarry. For a player-team aircraft it keeps
		/// the assigned target unless that target is destroyed, on the ground or parked, and
		/// otherwise picks the nearest enemy.
		/// </summary>
		public Aircraft Other( Aircraft a ) {
			if (a.team != PlayerId) return QuarryOf( a );
			Aircraft chosen = a.target;
			return chosen == null || chosen.destroyed || chosen.onGround || chosen.parked ? NearestEnemy( a.pos ) : chosen;
		}

		/// <summary>
		/// Keeps an assigned target while it is intact and off the ground. Otherwise it picks the
		/// nearest of the player and the friends that are still flying. A destroyed or landed
		/// player starts at float.MaxValue, so any live friend beats it, and with no live candidate
		/// the player is returned.
		/// </summary>
		public Aircraft QuarryOf( Aircraft opponent ) {
			Aircraft assigned = opponent.target;
			if (assigned != null && !assigned.destroyed && !assigned.onGround) return assigned;
			Aircraft best = player;
			float bestSqr = player.destroyed || player.onGround ? float.MaxValue : ( player.pos - opponent.pos ).SqrLength;
			for (int i = 0; i < friends.Count; i++) {
				Aircraft friend = friends[ i ];
				if (friend.destroyed || friend.onGround) continue;
				float candidate = ( friend.pos - opponent.pos ).SqrLength;
				if (candidate < bestSqr) { best = friend; bestSqr = candidate; }
			}
			return best;
		}

		/// <summary>
		/// Returns the first airfield whose apron area contains the point, or null when none does.
		/// </summary>
		public Airfield FieldAt( Vec3 p ) {
			for (int i = 0; i < airfields.Count; i++) if (airfields[ i ].Contains( p, Airfield.Apron )) return airfields[ i ];
			return null;
		}

		/// <summary>
		/// Events raised here are not tied to one aircraft, so they are attributed to PlayerId.
		/// </summary>
		public void Raise( SimEventType type, Vec3 pos, int index = 0, float value = 0 ) {
			events.Add( new SimEvent { type = type, aircraftId = PlayerId, pos = pos, index = index, value = value } );
		}

		public float TimeRemaining => MathF.Max( 0, timeLimit - time );
		public float AltitudeAboveGround( Aircraft a ) => a.pos.y - terrain.HeightAt( a.pos.x, a.pos.z );
		/// <summary>
		/// Measures horizontal distance only, so altitude never takes an aircraft outside the
		/// arena.
		/// </summary>
		public bool OutsideArena( Aircraft a ) => ( a.pos - arenaCentre ).HorizontalLength > arenaRadius;
		public bool EnemyDown => _enemyDownTime >= 0;
		public bool Flash => _flash > 0;
		public int LeadId => _lead;

		/// <summary>
		/// Live enemies beat any that are destroyed, landed or parked, whatever the distance, and
		/// distance only decides between enemies with the same liveness. For example, a live enemy
		/// 2000 m away wins over a wreck 100 m away. The result is null only when there are no
		/// enemies.
		/// </summary>
		public Aircraft NearestEnemy( Vec3 from ) {
			Aircraft best = null; float bestSqr = float.MaxValue; bool bestLive = false;
			for (int i = 0; i < enemies.Count; i++) {
				Aircraft e = enemies[ i ];
				bool live = !e.destroyed && !e.onGround && !e.parked;
				float sqr = ( e.pos - from ).SqrLength;
				if (best == null || live && !bestLive || live == bestLive && sqr < bestSqr) { best = e; bestSqr = sqr; bestLive = live; }
			}
			return best;
		}

		public bool AllEnemiesDestroyed {
			// Parked enemies are not destroyed, so enemies that Begin parks keep this false until
			// they are destroyed.
			get { for (int i = 0; i < enemies.Count; i++) if (!enemies[ i ].destroyed) return false; return true; }
		}

		/// <summary>
		/// A flash shows everything; otherwise cloud on either side blocks sight, and mist on
		/// either side shortens the range to the mist visibility. A range above 1e8 counts as
		/// unlimited, and the test compares squared distances.
		/// </summary>
		public bool CanSee( Aircraft a, Aircraft b ) {
			if (_flash > 0) return true;
			if (a.inCloud || b.inCloud) return false;
			float dist = weather.visibility;
			if (a.inMist || b.inMist) dist = MathF.Min( dist, weather.mistVisibility );
			return dist > 1e8f || (a.pos - b.pos).SqrLength <= dist * dist;
		}

		/// <summary>
		/// A positive weather start altitude overrides the argument. Only the player and the first
		/// two enemies are placed; enemies past the second are parked. With separation 1700 the
		/// player starts at x = -850, the enemy at x = 850 and 40 m higher, and the second enemy at
		/// x = 1110 and 130 m higher. All start at 80% of their top speed.
		/// </summary>
		public void Begin( float altitude = 1500, float separation = 1700 ) {
			if (weather.startAltitude > 0) altitude = weather.startAltitude;
			startAltitude = altitude;
			time = 0;
			outcome = DuelOutcome.None;
			_enemyDownTime = -1;
			projectiles.Clear();
			events.Clear();
			for (int i = 0; i < DuelSim.MaxAircraft; i++) { _flakTimer[ i ] = 0; _flakExposure[ i ] = 0; _gust[ i ] = Vec3.Zero; }
			bombs.Clear();
			_lastClip.Clear();
			_shells.Clear();
			_shellsAtPlayer = 0;
			_bombCooldown = 0;
			_flash = 0;
			// The first lightning comes after half the usual interval.
			_lightningTimer = weather.lightningEvery > 0 ? 0.5f * weather.lightningEvery : 0;
			_lead = DuelSim.EnemyId;
			_leadTime = 0;
			_leadAwayTime = 0;
			player.planar = planar;
			player.Reset( new Vec3( -0.5f * separation, altitude, 0 ), 90, 0.8f * player.spec.topSpeed );
			enemy.planar = planar;
			enemy.Reset( new Vec3( 0.5f * separation, altitude + 40, planar ? 0 : 60 ), 270, 0.8f * enemy.spec.topSpeed );
			if (enemy2 != null) {
				enemy2.planar = planar;
				enemy2.Reset( new Vec3( 0.5f * separation + 260, altitude + 130, planar ? 0 : -220 ), 270, 0.8f * enemy2.spec.topSpeed );
			}
			for (int i = 2; i < enemies.Count; i++) { enemies[ i ].planar = planar; enemies[ i ].Park(); }
			// The wind is added to each starting velocity and stored as the air mass, so the
			// aircraft begin moving with the air rather than slipping against it.
			Vec3 wind = Wind;
			player.vel += wind; player.airMass = wind;
			for (int i = 0; i < enemies.Count; i++) { enemies[ i ].vel += wind; enemies[ i ].airMass = wind; }
			// Baseline for the leadHurt test in StepPair, taken with the first enemy as lead.
			_leadHealth = enemy.airframeHealth + enemy.engineHealth;
			for (int i = 0; i < all.Count; i++) all[ i ].pilot?.Reset();
			mission?.Begin( this );
		}

		/// <summary>
		/// In planar mode only the x component of the wind is kept, so nothing pushes aircraft out
		/// of their plane.
		/// </summary>
		public Vec3 Wind => planar ? new Vec3( weather.wind.x, 0, 0 ) : weather.wind;

		public void Step( float dt, in ControlInput playerInput ) {
			// Clearing the list first means it holds only the events of this tick.
			events.Clear();
			time += dt;
			StepWeather( dt );
			StepPair( dt );
			// An autopilot flying the player is given the current Attacker as its opponent.
			// Without one, the human input passes through AimAssist against the nearest enemy.
			ControlInput playerCommand = playerPilot != null
				? playerPilot.Think( player, Attacker, this, dt )
				: AimAssist.Apply( player, NearestEnemy( player.pos ), playerInput );
			_bombCooldown -= dt;
			if (playerCommand.dropBomb) DropBomb( player );
			// Collision avoidance overrides steering only when a pilot object flies the player, so
			// human steering is never replaced.
			ControlInput playerInputFinal = playerPilot != null ? KeepClear( player, playerCommand ) : playerCommand;
			StepAircraft( player, in playerInputFinal, dt );
			for (int i = 0; i < enemies.Count; i++) {
				Aircraft e = enemies[ i ];
				if (e.parked) continue;
				// Enemies without a pilot get a default input, and every enemy's steering passes
				// through KeepClear.
				ControlInput air = e.pilot != null ? e.pilot.Think( e, QuarryOf( e ), this, dt ) : new ControlInput();
				ControlInput steer = KeepClear( e, air );
				StepAircraft( e, in steer, dt );
			}
			for (int i = 0; i < friends.Count; i++) {
				Aircraft f = friends[ i ];
				if (f.parked) continue;
				ControlInput air = f.pilot != null
					? f.pilot.Think( f, NearestEnemy( f.pos ), this, dt )
					: new ControlInput();
				ControlInput steer = KeepClear( f, air );
				StepAircraft( f, in steer, dt );
			}
			// Collisions are tested after every aircraft has moved, so all pairs are compared at
			// the same time.
			StepCollisions( dt );
			StepProjectiles( dt );
			StepBombs( dt );
			StepGuns( dt );
			StepBalloons( dt );
			if (arenaFlak) {
				StepFlak( player, dt );
				for (int i = 0; i < enemies.Count; i++) if (!enemies[ i ].parked) StepFlak( enemies[ i ], dt );
			}
			mission?.Step( this, dt );
			// The mission's finished or failed phase becomes the outcome before the normal rules
			// get a chance to set it.
			if (mission != null && outcome == DuelOutcome.None) {
				if (mission.phase == SortiePhase.Complete) outcome = DuelOutcome.PlayerWon;
				else if (mission.phase == SortiePhase.Failed) outcome = DuelOutcome.PlayerLost;
			}
			if (rulesEnabled) ResolveOutcome();
		}

		private static bool InTheAir( Aircraft a ) => !a.parked && !a.destroyed && !a.wrecked && a.Airborne;

		/// <summary>
		/// Tests each unordered pair of flying aircraft once.
		/// </summary>
		private void StepCollisions( float dt ) {
			for (int i = 0; i < all.Count; i++) {
				if (!InTheAir( all[ i ] )) continue;
				for (int j = i + 1; j < all.Count; j++) if (InTheAir( all[ j ] )) Meet( all[ i ], all[ j ], dt );
			}
		}

		private void Meet( Aircraft a, Aircraft b, float dt ) {
			Vec3 lead = b.pos - a.pos, rel = b.vel - a.vel;
			// Combined bounding radius: half the larger dimension of each aircraft plus 2. For two
			// aircraft with a 9 m span and 7 m length it is 0.5 * (9 + 9) + 2 = 11.
			float limit = 0.5f * (MathF.Max( a.spec.spanM, a.spec.lengthM ) + MathF.Max( b.spec.spanM, b.spec.lengthM )) + 2;
			float relSqr = rel.SqrLength;
			// Time of closest approach within this step, clamped to [0, dt]. The positions are
			// wound back by that amount below, so two planes that passed through each other
			// during one step still meet. Zero relative speed gives a window of 0, which tests the
			// current positions.
			float window = relSqr > 1e-6f ? FMath.Clamp( Vec3.Dot( lead, rel ) / relSqr, 0f, dt ) : 0f;
			// The pair is skipped when their separation at the wound-back time is still beyond the
			// bounding radius.
			if ((lead - rel * window).SqrLength > limit * limit) return;
			Vec3 pa = a.pos - a.vel * window, pb = b.pos - b.vel * window;
			if (!Touch( a, pa, b, pb, out bool bodies )) return;
			float speed = MathF.Sqrt( relSqr );
			Vec3 at = (pa + pb) * 0.5f;
			if (!bodies && speed < DuelSim.ClipSpeed) {
				// Packs the lower id into the high 32 bits and the higher id into the low bits, so
				// the key is the same whichever aircraft is a.
				long key = ((long)Math.Min( a.id, b.id ) << 32) | (uint)Math.Max( a.id, b.id );
				if (_lastClip.TryGetValue( key, out float last ) && time - last < 1) return;
				_lastClip[ key ] = time;
				Vec3 normal = lead.SqrLength > 1e-4f ? lead.Normalized : Vec3.Up;
				// The normal points from a to b, and closing keeps only the approaching part of
				// the relative velocity, which is zero or negative. Each aircraft's velocity
				// changes by half of closing plus 0.5 along the normal, pushing them apart. For
				// closing = -4, a gets -2.5 and b +2.5, which turns the approach into a 1 m/s
				// separation.
				float closing = MathF.Min( 0, Vec3.Dot( rel, normal ) );
				a.vel += normal * (0.5f * closing - 0.5f ); b.vel -= normal * (0.5f * closing - 0.5f );
				foreach (Aircraft part in new[] { a, b }) {
					part.airframeHealth -= DuelSim.ClipDamage * part.spec.airframeHealth;
					Emit( SimEventType.Collision, part, at, HitZone.Wing, DestroyCause.None, speed );
					// A clip destroys an aircraft only once the damage empties its airframe
					// health.
					if (part.airframeHealth <= 0) { part.airframeHealth = 0; part.Destroy( DestroyCause.Collided ); Emit( SimEventType.Destroyed, part, part.pos, HitZone.Airframe, part.cause ); }
				}
			} else {
				// Any contact involving a fuselage, or a wing contact at ClipSpeed or above,
				// destroys both aircraft whatever their health.
				foreach (Aircraft part in new[] { a, b }) {
					Emit( SimEventType.Collision, part, at, HitZone.Airframe, DestroyCause.None, speed );
					part.Destroy( DestroyCause.Collided );
					Emit( SimEventType.Destroyed, part, part.pos, HitZone.Airframe, part.cause );
				}
			}
		}

		/// <summary>
		/// Each aircraft is modelled as a wing segment across its Right axis and a fuselage segment
		/// along its Forward axis, centred at the given position. Contact is tested against the sum
		/// of the capsule radii. bodies is set when any contact involves a fuselage; contact
		/// between the two wings alone returns true with bodies false.
		/// </summary>
		public static bool Touch( Aircraft a, Vec3 pa, Aircraft b, Vec3 pb, out bool bodies ) {
			Rod( a, pa, true, out Vec3 a1, out Vec3 a2 ); Rod( a, pa, false, out Vec3 a3, out Vec3 a4 );
			Rod( b, pb, true, out Vec3 b1, out Vec3 b2 ); Rod( b, pb, false, out Vec3 b3, out Vec3 b4 );
			bodies = Gap( a1, a2, b3, b4 ) < DuelSim.WingThickness + DuelSim.BodyThickness
					 || Gap( a3, a4, b1, b2 ) < DuelSim.WingThickness + DuelSim.BodyThickness
					 || Gap( a3, a4, b3, b4 ) < 2 * DuelSim.BodyThickness;
			return bodies || Gap( a1, a2, b1, b2 ) < 2 * DuelSim.WingThickness;
		}

		/// <summary>
		/// For a 9 m span the half-segment is 4.5 - 0.9 = 3.6, and the 0.9 capsule radius brings
		/// the reach back to 4.5. The Max keeps a very small aircraft as a single point.
		/// </summary>
		private static void Rod( Aircraft a, Vec3 p, bool wings, out Vec3 from, out Vec3 to ) {
			Vec3 half = wings
				? a.Right * MathF.Max( 0, 0.5f * a.spec.spanM - DuelSim.WingThickness )
				: a.Forward * MathF.Max( 0, 0.5f * a.spec.lengthM - DuelSim.BodyThickness );
			from = p - half; to = p + half;
		}

		/// <summary>
		/// Returns the closest distance between two segments. It finds segment parameters s and t,
		/// each clamped to [0, 1]. When either segment has zero length it falls back to
		/// point-to-segment, and nearly parallel segments start from s = 0. When the solved t falls
		/// outside its range, t is clamped and s is found again. Example: (0,0,0)-(2,0,0) against
		/// (1,1,0)-(1,3,0) gives s = 0.5 and t = -0.5, which is clamped to 0, so the closest points
		/// are (1,0,0) and (1,1,0) and the result is 1.
		/// </summary>
		public static float Gap( Vec3 p1, Vec3 q1, Vec3 p2, Vec3 q2 ) {
			Vec3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
			float a = Vec3.Dot( d1, d1 ), e = Vec3.Dot( d2, d2 ), f = Vec3.Dot( d2, r );
			if (a <= 1e-6f && e <= 1e-6f) return r.Length;
			float s, t;
			if (a <= 1e-6f) { s = 0; t = FMath.Clamp( f / e, 0, 1 ); }
			else {
				float c = Vec3.Dot( d1, r );
				if (e <= 1e-6f) { t = 0; s = FMath.Clamp( -c / a, 0, 1 ); }
				else {
					float b = Vec3.Dot( d1, d2 ), denom = a * e - b * b;
					s = denom > 1e-6f ? FMath.Clamp( (b * f - c * e) / denom, 0, 1 ) : 0;
					t = (b * s + f) / e;
					if (t < 0) { t = 0; s = FMath.Clamp( -c / a, 0, 1 ); }
					else if (t > 1) { t = 1; s = FMath.Clamp( (b - c) / a, 0, 1 ); }
				}
			}
			return (p1 + d1 * s - p2 - d2 * t).Length;
		}

		/// <summary>
		/// Looks at flying aircraft within 500 m (250000 is 500 squared) that approach at least 1
		/// m/s faster or slower. It predicts their time and miss distance of closest approach. When
		/// the miss would be within AvoidMiss plus half both spans (25 m for two 9 m spans) inside
		/// the look-ahead window, it steers away from the soonest such threat.
		/// </summary>
		private ControlInput KeepClear( Aircraft self, ControlInput wanted ) {
			if (!keepClear || !InTheAir( self )) return wanted;
			float soonest = float.MaxValue; Vec3 gap = default; Aircraft danger = null;
			for (int i = 0; i < all.Count; i++) {
				Aircraft o = all[ i ];
				if (o == self || !InTheAir( o )) continue;
				Vec3 rel = o.pos - self.pos;
				if (rel.SqrLength > 250000) continue;
				Vec3 closeRel = o.vel - self.vel;
				float vs = closeRel.SqrLength;
				if (vs < 1) continue;
				float t = -Vec3.Dot( rel, closeRel ) / vs;
				float window = vs > 3600 ? DuelSim.AvoidSecondsHeadOn : DuelSim.AvoidSecondsOvertaking;
				// A t of zero or less means the two aircraft are already moving apart.
				if (t <= 0 || t > window) continue;
				Vec3 at = rel + closeRel * t;
				float limit = DuelSim.AvoidMiss + 0.5f * (self.spec.spanM + o.spec.spanM);
				if (at.SqrLength > limit * limit || t >= soonest) continue;
				soonest = t; gap = at; danger = o;
			}
			if (danger == null) return wanted;
			Vec3 away = gap * -1;
			// When the predicted miss is under 2 m, the escape direction cannot come from the gap.
			// It is built instead from the aircraft's right axis, tilted up for the lower id and
			// down for the higher, so the two aircraft split vertically.
			if (away.SqrLength < 4) away = self.Right + self.Up * (self.id < danger.id ? 0.5f : -0.5f);
			if (AltitudeAboveGround( self ) < DuelSim.AvoidNoDiveBelow) { away = away.Normalized; away.y = MathF.Max( away.y, 0.35f ); }
			// Blends the current flight direction with the escape direction weighted 1.4 and a
			// slight upward bias.
			Vec3 desired = self.vel.Normalized + away.Normalized * 1.4f + Vec3.Up * 0.25f;
			Vec3 dir = desired.Normalized;
			ControlInput v = FlightControl.SteerTo( self, dir, 0.85f, false, default );
			// Only steering is replaced; the pilot's throttle, trigger, jam clearing and bomb
			// release pass through unchanged.
			v.throttleAxis = wanted.throttleAxis; v.fire = wanted.fire; v.clearJam = wanted.clearJam; v.dropBomb = wanted.dropBomb;
			return v;
		}

		private void StepWeather( float dt ) {
			if (_flash > 0) _flash -= dt;
			if (weather.lightningEvery > 0) {
				_lightningTimer -= dt;
				if (_lightningTimer <= 0) {
					// The next strike comes after 0.6 to 1.4 times the mean interval.
					_lightningTimer = weather.lightningEvery * rng.Range( 0.6f, 1.4f );
					_flash = DuelSim.FlashSeconds;
					// A strike falls at a random point in the square around the origin at 2200
					// height, or at the centre of a random cloud bank when banks exist. The event
					// value is its distance from the player.
					Vec3 at = new Vec3( rng.Range( -1, 1 ) * arenaRadius, 2200, rng.Range( -1, 1 ) * arenaRadius );
					if (clouds is CloudBankField banked && banked.banks.Count > 0) {
						// The modulo keeps the index inside the list even if rng.Value returns 1.
						CloudBank cell = banked.banks[ (int)(rng.Value * banked.banks.Count) % banked.banks.Count ];
						at = cell.Centre;
					}
					events.Add( new SimEvent { type = SimEventType.Lightning, aircraftId = PlayerId, pos = at,
						value = Vec3.Distance( at, player.pos ) } );
				}
			}
		}

		public bool InStormCore( Vec3 p ) { return StormCellAt( p, 0, out CloudBank _ ); }

		/// <summary>
		/// Storm cores exist only when cellBreakSeconds is positive and clouds are a bank field. A
		/// core is the inner 75% of a bank's radius, from 40 above its base to its top, with margin
		/// widening it in every direction. The first bank that matches is returned.
		/// </summary>
		public bool StormCellAt( Vec3 p, float margin, out CloudBank cell ) {
			cell = default;
			if (weather.cellBreakSeconds <= 0f || !( clouds is CloudBankField banked )) return false;
			for (int i = 0; i < banked.banks.Count; i++) {
				CloudBank c = banked.banks[ i ];
				float r = 0.75f * c.radius + margin;
				float dx = p.x - c.x, dz = p.z - c.z;
				if (dx * dx + dz * dz > r * r) continue;
				if (p.y < c.baseY + 40 - margin || p.y > c.baseY + c.height + margin) continue;
				cell = c; return true;
			}
			return false;
		}

		private Vec3 AirAt( Aircraft a, float dt ) {
			Vec3 moving = Wind;
			if (weather.gust > 0) {
				// Each aircraft's gust is a random value pulled back toward zero with a 1.3 s time
				// constant. The sqrt(2 * dt / 1.3) factor keeps its steady spread near
				// weather.gust whatever the tick length. The spread is 1.6 times larger in cloud,
				// and vertical noise is 0.8 of horizontal.
				float sigma = weather.gust * ( a.inCloud ? 1.6f : 1f ) * MathF.Sqrt( 2 * dt / 1.3f );
				Vec3 gust = _gust[ a.id ];
				gust += gust * ( -dt / 1.3f ) + new Vec3( rng.Gaussian, rng.Gaussian * 0.8f, rng.Gaussian ) * sigma;
				if (planar) gust.z = 0;
				_gust[ a.id ] = gust;
				moving += gust;
			}
			if (weather.cellDraught > 0 && clouds is CloudBankField banked) {
				for (int i = 0; i < banked.banks.Count; i++) {
					CloudBank cell = banked.banks[ i ];
					if (!cell.Contains( a.pos )) continue;
					float x = (a.pos.x - cell.x) / cell.radius, z = (a.pos.z - cell.z) / cell.radius;
					// Inside a cloud bank the vertical air moves by cellDraught times 1 at the
					// centre, 0 at radius / sqrt(2), and -1 at the edge. Only the first containing
					// bank counts.
					moving.y += weather.cellDraught * (1 - 2 * (x * x + z * z));
					break;
				}
			}
			return moving;
		}

		/// <summary>
		/// The enemy treated as attacking the player: the only survivor if one of the pair is
		/// destroyed, otherwise the nearest when both attack, or the current lead.
		/// </summary>
		public Aircraft Attacker {
			get {
				if (enemy2 == null || enemy2.destroyed) return enemy;
				if (enemy.destroyed) return enemy2;
				return pairBothAttack ? NearestEnemy( player.pos ) : Get( _lead );
			}
		}

		/// <summary>
		/// Runs only for exactly two enemies, both unparked, with pairTactics on. It links each ace
		/// to the other as wingman. The lead is swapped once it has led for over 9 s and has either
		/// lost more than 25 combined health since taking the lead or spent over 1.5 s in a row
		/// disengaged. For example, a lead that took over at 200 health and is at 174 after 10 s
		/// hands over. The enemy that is not leading stands off.
		/// </summary>
		private void StepPair( float dt ) {
			if (enemy2 == null || enemies.Count != 2 || !pairTactics || enemy.parked || enemy2.parked) return;
			AcePilot p1 = enemyPilot as AcePilot, p2 = enemy2Pilot as AcePilot;
			if (p1 != null) p1.wingman = enemy2;
			if (p2 != null) p2.wingman = enemy;
			if (p1 == null || p2 == null) return;
			// When both attack, or one is destroyed, neither enemy stands off.
			if (pairBothAttack || enemy.destroyed || enemy2.destroyed) { p1.standOff = false; p2.standOff = false; return; }
			Aircraft lead = Get( _lead );
			AcePilot leadPilot = _lead == EnemyId ? p1 : p2;
			_leadTime += dt;
			bool leadAway = leadPilot.mode == AcePilot.Mode.Extend || leadPilot.mode == AcePilot.Mode.Recover
				|| leadPilot.mode == AcePilot.Mode.AvoidGround || leadPilot.mode == AcePilot.Mode.Evade;
			_leadAwayTime = leadAway ? _leadAwayTime + dt : 0;
			bool leadHurt = lead.airframeHealth + lead.engineHealth < _leadHealth - 25f;
			if (_leadTime > 9 && (leadHurt || _leadAwayTime > 1.5f)) {
				_lead = _lead == EnemyId ? Enemy2Id : EnemyId;
				_leadTime = 0;
				_leadAwayTime = 0;
				lead = Get( _lead );
				_leadHealth = lead.airframeHealth + lead.engineHealth;
			}
			p1.standOff = _lead != EnemyId;
			p2.standOff = _lead != Enemy2Id;
		}

		private void StepAircraft( Aircraft a, in ControlInput input, float dt ) {
			// State is captured before stepping so that transitions such as a stall starting or
			// the engine restarting can be reported afterwards.
			bool stalled = a.stalled;
			bool cut = a.engineCut;
			bool onFire = a.onFire;
			bool dead = a.destroyed;
			bool cloud = a.inCloud;
			int ammo = a.ammo;
			if (a.parked) return;
			a.airMass = AirAt( a, dt );
			if (a.taxiing) {
				float groundY = terrain.HeightAt( a.pos.x, a.pos.z );
				bool onField = FieldAt( a.pos ) != null;
				// Off an airfield the ground uses a fixed friction of 0.32 instead of the grass
				// value.
				a.StepOnGround( dt, in input, groundY, onField ? Airfield.GrassFriction : 0.32f );
				if (!a.taxiing) { Emit( SimEventType.LiftOff, a, a.pos ); a.pos.y += 0.02f; }
				else if (!onField && a.gradedArrivals) {
					bool rough = !Landable( a.pos );
					// Only for graded aircraft: rolling off-field faster than 1.4 times stall
					// speed noses over, and so does any speed above 5 on rough ground. With a
					// stall speed of 20 the limit is 28.
					if (a.groundSpeed > DuelSim.NoseOverSpeedFactor * a.spec.stallSpeed || (rough && a.groundSpeed > 5)) {
						float sev = rough ? 0.5f : DuelSim.SteepGround;
						a.Wreck( sev ); a.pos.y = groundY + 0.8f;
						Emit( SimEventType.CrashLanded, a, a.pos, HitZone.Airframe, DestroyCause.None, sev ); return;
					}
				} else if (!onField && a.groundSpeed > DuelSim.WreckMaxDrift) {
					a.taxiing = false; a.Destroy( DestroyCause.Crashed ); a.onGround = true; a.vel = Vec3.Zero;
					Emit( SimEventType.Crash, a, a.pos, HitZone.Airframe, a.cause ); Emit( SimEventType.Destroyed, a, a.pos, HitZone.Airframe, a.cause ); return;
				}
			} else a.Step( dt, in input );
			int rounds = a.StepGuns( dt, in input, rng, _spawn, out bool jammed, out bool cleared );
			if (rounds > 0) Emit( SimEventType.Fired, a, a.MuzzlePosition, HitZone.Airframe, DestroyCause.None, rounds );
			if (a.spec.rearGun) StepRearGun( a, dt );
			if (jammed) Emit( SimEventType.Jam, a, a.pos );
			if (cleared) Emit( SimEventType.JamCleared, a, a.pos );
			if (ammo > 0 && a.ammo == 0) Emit( SimEventType.OutOfAmmo, a, a.pos );
			float ground = terrain.HeightAt( a.pos.x, a.pos.z );
			if (!a.onGround && !a.taxiing) {
				bool canLand = a.canLand && !a.destroyed;
				// Aircraft that can land touch at gear height; others, including destroyed ones,
				// hit at 0.8 above ground.
				float contact = ground + ( canLand ? a.GearHeight : 0.8f );
				float severity = 0;
				// The verdict matters only at or below contact height. Graded aircraft get a
				// three-way judgement, while others either land safely or crash.
				Arrival verdict = a.pos.y > contact || !canLand ? Arrival.Crash
					: a.gradedArrivals ? JudgeArrival( a, out severity )
					: SafeTouchdown( a ) ? Arrival.Landing : Arrival.Crash;
				if (a.pos.y <= contact && canLand && verdict == Arrival.Landing) {
					// Sink is read before TouchDown runs, so the event value is the descent rate
					// at impact.
					float sink = -a.vel.y;
					a.TouchDown( ground );
					Emit( SimEventType.Touchdown, a, a.pos, HitZone.Airframe, DestroyCause.None, sink );
				} else if (a.pos.y <= contact && canLand && verdict == Arrival.Wreck) {
					a.Wreck( severity );
					a.pos.y = ground + 0.8f;
					Emit( SimEventType.CrashLanded, a, a.pos, HitZone.Airframe, DestroyCause.None, severity );
					return;
				} else if (a.pos.y <= contact) {
					// A crash pins the aircraft 0.8 above ground and stops it. Destroyed is
					// reported only if it was not already destroyed in the air, so a shot-down
					// aircraft produces Crash but not a second Destroyed.
					contact = ground + 0.8f;
					a.pos.y = contact;
					bool already = a.destroyed;
					a.Destroy( DestroyCause.Crashed );
					a.onGround = true;
					Emit( SimEventType.Crash, a, a.pos, HitZone.Airframe, a.cause );
					a.vel = Vec3.Zero;
					if (!already) Emit( SimEventType.Destroyed, a, a.pos, HitZone.Airframe, a.cause );
					return;
				}
			}
			// An aircraft counts as in cloud inside any cloud shape or between the deck base and
			// top.
			a.inCloud = clouds != null && clouds.InCloud( a.pos ) || ( a.pos.y > weather.deckBase && a.pos.y < weather.deckTop );
			a.inMist = weather.mistTop > 0 && a.pos.y < weather.mistTop;
			a.cloudTime = a.inCloud ? a.cloudTime + dt : 0;
			if (a.inCloud && !cloud) Emit( SimEventType.EnterCloud, a, a.pos );
			else if (!a.inCloud && cloud) Emit( SimEventType.ExitCloud, a, a.pos );
			a.inStormCore = !a.destroyed && InStormCore( a.pos );
			if (a.inStormCore) {
				a.stormTime += dt;
				if (a.stormTime > weather.cellGrace) {
					// After the grace time the airframe loses spec health divided by
					// cellBreakSeconds each second, scaled by damageTakenScale. With a scale of 1,
					// a break time of 20 and a grace of 3, the airframe drains 5% per second and
					// an aircraft entering at full spec health breaks about 23 s after entering.
					a.airframeHealth -= a.spec.airframeHealth / weather.cellBreakSeconds * a.damageTakenScale * dt;
					if (a.airframeHealth <= 0) { a.airframeHealth = 0; a.Destroy( DestroyCause.Storm ); }
				}
			} else a.stormTime = MathF.Max( 0, a.stormTime - 2 * dt );
			if (a.stalled && !stalled) Emit( SimEventType.StallStart, a, a.pos );
			else if (!a.stalled && stalled) Emit( SimEventType.StallEnd, a, a.pos );
			if (a.engineCut && !cut) Emit( SimEventType.EngineCut, a, a.pos );
			else if (!a.engineCut && cut) Emit( SimEventType.EngineRestart, a, a.pos );
			if (a.onFire && !onFire) Emit( SimEventType.FireStart, a, a.pos );
			else if (!a.onFire && onFire && !a.destroyed) Emit( SimEventType.FireOut, a, a.pos );
			// Destruction by storm or by flight damage during this tick is reported here through
			// the state captured at the top.
			if (a.destroyed && !dead) Emit( SimEventType.Destroyed, a, a.pos, HitZone.Airframe, a.cause );
		}

		/// <summary>
		/// Finds the nearest flying enemy-team aircraft between 12 m and the gun's range. The
		/// target's direction, taken in the aircraft's own frame, must have z no more than 0.2 and
		/// y no less than -0.3, and it must be visible. The gunner fires bursts of up to 0.6 s with
		/// rests of 1.6 to 3 s between them.
		/// </summary>
		private void StepRearGun( Aircraft a, float dt ) {
			a.gunnerFiring = false;
			if (a.destroyed || a.parked || !a.Airborne) return;
			AircraftSpec spec = a.spec;
			Aircraft best = null;
			float bestRange = spec.rearGunRange;
			for (int i = 0; i < all.Count; i++) {
				Aircraft o = all[ i ];
				if (o.team == a.team || o.destroyed || o.parked || !o.Airborne) continue;
				Vec3 rel = o.pos - a.pos;
				float d = rel.Length;
				if (d >= bestRange || d < 12) continue;
				Vec3 lead = a.rot.InverseRotate( rel / d );
				if (lead.z > 0.2f) continue;
				if (lead.y < -0.3f) continue;
				if (!CanSee( a, o )) continue;
				best = o; bestRange = d;
			}
			if (best == null) {
				// With no target the gunner's rest is held at 0.8 s or more, so it waits at least
				// that long once a target appears.
				a.gunnerBurst = 0; a.gunnerRest = MathF.Max( 0.8f, a.gunnerRest - dt );
				return;
			}
			if (a.gunnerRest > 0) { a.gunnerRest -= dt; return; }
			a.gunnerFiring = true;
			a.gunnerBurst += dt;
			if (a.gunnerBurst > 0.6f) { a.gunnerBurst = 0; a.gunnerRest = rng.Range( 1.6f, 3f ); }
			// Fractional rounds accumulate at the spec rate and fire once they reach a whole
			// round. At 10 rounds per second and a 0.01 s tick, one round fires every tenth tick.
			a.gunnerRounds += dt * spec.rearGunRps;
			GunSpec gun = spec.guns;
			Vec3 muzzle = a.pos + a.Up * 1.0f - a.Forward * (0.12f * spec.lengthM);
			int fired = 0;
			while (a.gunnerRounds >= 1) {
				a.gunnerRounds -= 1;
				++fired;
				++a.gunnerCount;
				// Leads the target by the relative velocity times an estimated flight time of
				// range divided by muzzle velocity.
				Vec3 aim = best.pos + (best.vel - a.vel) * (bestRange / gun.muzzleVelocity) - muzzle;
				Vec3 axis = aim.Normalized;
				Vec3 across = Vec3.Cross( Vec3.Up, axis );
				// When the aim is nearly vertical the cross product vanishes, so the aircraft's
				// right axis is used as the sideways spread axis.
				across = across.SqrLength > 1e-6f ? across.Normalized : a.Right;
				Vec3 up = Vec3.Cross( axis, across );
				// The error is given in milliradians; Gaussian scatter is applied along two axes
				// at right angles to the aim.
				float spread = spec.rearGunErrorMrad * 0.001f;
				axis = (axis + across * ( rng.Gaussian * spread ) + up * ( rng.Gaussian * spread )).Normalized;
				SpawnProjectile( a, muzzle, a.vel + axis * gun.muzzleVelocity, a.gunnerCount % gun.tracerEvery == 0 );
			}
			if (fired > 0) Emit( SimEventType.GunnerFired, a, muzzle, HitZone.Airframe, DestroyCause.None, fired );
		}

		/// <summary>
		/// Airfield ground is always landable, and ground flagged rough never is. Elsewhere the
		/// slope is measured by height differences over 24 m in x and z and must have a squared
		/// gradient below 0.09, meaning a slope under 0.3. For example, a 6 m rise over 24 m gives
		/// 0.0625 and is landable.
		/// </summary>
		public bool Landable( Vec3 p ) {
			if (FieldAt( p ) != null) return true;
			if (ground != null && ground.Rough( p.x, p.z )) return false;
			const float Half = 12;
			float dx = (terrain.HeightAt( p.x + Half, p.z ) - terrain.HeightAt( p.x - Half, p.z )) / (2 * Half);
			float dz = (terrain.HeightAt( p.x, p.z + Half ) - terrain.HeightAt( p.x, p.z - Half )) / (2 * Half);
			return dx * dx + dz * dz < 0.09f;
		}

		public enum Arrival {
			Landing,
			Wreck,
			Crash
		}

		public Arrival JudgeArrival( Aircraft a, out float severity ) {
			// Maps a value to 0 up to the acceptable limit, rising linearly to 1 at the wreck
			// limit and beyond. The 1e-3 floor avoids dividing by zero when both limits are equal.
			static float Past( float v, float ok, float worst ) => v <= ok ? 0 : ( v - ok ) / MathF.Max( 1e-3f, worst - ok );
			float full = a.fullModel ? DuelSim.FullModelLanding : 1;
			float sink = -a.vel.y;
			float bank = MathF.Abs( a.Bank ) * FMath.Rad2Deg;
			float pitch = a.Pitch * FMath.Rad2Deg;
			Vec3 along = a.vel.Horizontal;
			float drift = 0;
			Vec3 nose = a.Forward.Horizontal;
			if (nose.SqrLength > 1e-4f) {
				nose = nose.Normalized;
				Vec3 sideways = along - nose * Vec3.Dot( along, nose );
				drift = sideways.Length;
			}
			// Speed is judged against the air, with wind removed, while drift uses the velocity
			// over the ground.
			float speedFactor = (along - Wind.Horizontal).Length / MathF.Max( 1, a.spec.stallSpeed );
			// Severity is the worst of all six measures. For example, sinking at 5.35 against a
			// limit of 3.2 and a worst of 7.5 gives 0.5, a wreck. The fullModel factor tightens
			// only sink, bank and drift; the pitch limits are unscaled.
			severity = MathF.Max( MathF.Max( Past( sink, DuelSim.LandMaxSink * full, DuelSim.WreckMaxSink ), Past( bank, DuelSim.LandMaxBankDeg * full, DuelSim.WreckMaxBankDeg ) ),
				MathF.Max( MathF.Max( Past( -pitch, DuelSim.LandMaxNoseDownDeg, DuelSim.WreckMaxNoseDownDeg ), Past( pitch, DuelSim.LandMaxNoseUpDeg, DuelSim.WreckMaxNoseUpDeg ) ),
					MathF.Max( Past( speedFactor, a.fullModel ? DuelSim.FullModelLandSpeedFactor : DuelSim.LandMaxSpeedFactor, DuelSim.WreckMaxSpeedFactor ), Past( drift, DuelSim.LandMaxDrift * full, DuelSim.WreckMaxDrift ) ) ) );
			// Touching down with more than 90 degrees of bank is always a crash.
			if (bank > 90) severity = MathF.Max( severity, 1.5f );
			// Unlandable ground makes an otherwise clean arrival a SteepGround wreck and adds the
			// same amount to any existing severity.
			if (!Landable( a.pos )) severity = severity <= 0 ? DuelSim.SteepGround : severity + DuelSim.SteepGround;
			if (severity <= 0) return Arrival.Landing;
			return severity < 1 ? Arrival.Wreck : Arrival.Crash;
		}

		/// <summary>
		/// A pass-or-fail check that uses the same limits as JudgeArrival at zero severity, but
		/// only accepts arrivals on an airfield. A nose with almost no horizontal component fails.
		/// </summary>
		public bool SafeTouchdown( Aircraft a ) {
			if (FieldAt( a.pos ) == null) return false;
			float full = a.fullModel ? DuelSim.FullModelLanding : 1;
			if (-a.vel.y > DuelSim.LandMaxSink * full) return false;
			if (MathF.Abs( a.Bank ) > DuelSim.LandMaxBankDeg * full * FMath.Deg2Rad) return false;
			float pitch = a.Pitch * FMath.Rad2Deg;
			if (pitch < -DuelSim.LandMaxNoseDownDeg || pitch > DuelSim.LandMaxNoseUpDeg) return false;
			Vec3 along = a.vel.Horizontal;
			Vec3 nose = a.Forward.Horizontal;
			if (nose.SqrLength < 1e-4f) return false;
			nose = nose.Normalized;
			float forward = Vec3.Dot( along, nose );
			Vec3 sideways = along - nose * forward;
			if (sideways.Length > DuelSim.LandMaxDrift * full) return false;
			Vec3 overWing = along - Wind.Horizontal;
			return overWing.Length <= (a.fullModel ? DuelSim.FullModelLandSpeedFactor : DuelSim.LandMaxSpeedFactor) * a.spec.stallSpeed;
		}

		public bool DropBomb( Aircraft a ) {
			// The cooldown is shared, so after any drop no aircraft can drop again for 0.35 s.
			if (a.bombs <= 0 || !a.Airborne || a.destroyed || _bombCooldown > 0) return false;
			a.bombs--;
			_bombCooldown = 0.35f;
			// The bomb leaves 0.9 below the aircraft along its up axis, carrying the aircraft's
			// velocity.
			bombs.Add( new Bomb { pos = a.pos - a.Up * 0.9f, vel = a.vel, ownerId = a.id } );
			Emit( SimEventType.BombDropped, a, a.pos, HitZone.Airframe, DestroyCause.None, a.bombs );
			return true;
		}

		private static void StepBomb( ref Bomb b, float dt ) {
			// Drag grows with the square of speed, gravity is applied next, and the position then
			// moves with the updated velocity.
			b.vel -= b.vel * (Bomb.DragPerMetre * b.vel.Length * dt);
			b.vel.y -= FMath.G * dt;
			b.pos += b.vel * dt;
		}

		/// <summary>
		/// Runs the same bomb motion in 0.05 s steps for at most 400 steps, which is 20 s. It
		/// returns false and the last position reached if the bomb has not met the ground by then.
		/// </summary>
		public bool PredictBombImpact( Aircraft a, out Vec3 point ) {
			Bomb probe = new Bomb { pos = a.pos - a.Up * 0.9f, vel = a.vel };
			for (int i = 0; i < 400; i++) {
				StepBomb( ref probe, 0.05f );
				float g = terrain.HeightAt( probe.pos.x, probe.pos.z );
				if (probe.pos.y <= g) {
					point = new Vec3( probe.pos.x, g, probe.pos.z );
					return true;
				}
			}
			point = probe.pos;
			return false;
		}

		private void StepBombs( float dt ) {
			// Iterating backwards lets RemoveAt drop a bomb without skipping the next one. Bomb is
			// copied out of the list, so the stepped copy has to be written back.
			for (int i = bombs.Count - 1; i >= 0; i--) {
				Bomb b = bombs[ i ];
				StepBomb( ref b, dt );
				float g = terrain.HeightAt( b.pos.x, b.pos.z );
				if (b.pos.y <= g) {
					bombs.RemoveAt( i );
					BombBurst( new Vec3( b.pos.x, g, b.pos.z ), b.ownerId );
				} else bombs[ i ] = b;
			}
		}

		public void BombBurst( Vec3 at, int ownerId ) {
			events.Add( new SimEvent { type = SimEventType.BombBurst, aircraftId = ownerId, pos = at } );
			const float Radius = 28;
			for (int i = 0; i < targets.Count; i++) {
				GroundTarget tgt = targets[ i ];
				if (tgt.destroyed) continue;
				Vec3 d = tgt.pos - at;
				float dist = d.HorizontalLength;
				// A target takes full damage within 55% of its radius, and the damage falls
				// linearly to zero at its radius plus Bomb.Reach. For a radius of 20 and a reach
				// of 10, damage is full within 11 and ends at 30.
				float mult = 1 - FMath.Clamp01( (dist - 0.55f * tgt.radius) / (0.45f * tgt.radius + Bomb.Reach) );
				if (mult <= 0) continue;
				tgt.health -= Bomb.Damage * mult;
				if (tgt.health <= 0) {
					tgt.health = 0; tgt.destroyed = true;
					Raise( SimEventType.TargetDestroyed, tgt.pos, i );
				}
			}
			for (int i = 0; i < guns.Count; i++) {
				AAGun g = guns[ i ];
				if (g.destroyed) continue;
				Vec3 d = g.pos - at;
				// AA guns within 30 m in 3D are destroyed outright, whatever their health.
				if (d.Length > 30) continue;
				g.destroyed = true;
				Raise( SimEventType.GunDestroyed, g.pos, i );
			}
			// Aircraft of either team within 28 m, the dropper included, take up to 30 damage,
			// falling linearly to zero at the edge.
			for (int i = 0; i < all.Count; i++) {
				Aircraft a = all[ i ];
				if (a.parked || a.destroyed) continue;
				float dist = Vec3.Distance( a.pos, at );
				if (dist > Radius) continue;
				bool dead = a.destroyed;
				a.ApplyDamage( HitZone.Airframe, 30 * (1 - dist / Radius ), true );
				if (a.destroyed && !dead) Emit( SimEventType.Destroyed, a, a.pos, HitZone.Airframe, a.cause );
			}
		}

		private void StepGuns( float dt ) {
			// The count of shells aimed at the player is rebuilt from the surviving shells each
			// tick.
			_shellsAtPlayer = 0;
			for (int i = _shells.Count - 1; i >= 0; i--) {
				Shell s = _shells[ i ];
				s.time -= dt;
				if (s.time > 0) { _shells[ i ] = s; if (s.targetId == PlayerId) _shellsAtPlayer++; continue; }
				_shells.RemoveAt( i );
				Aircraft target = Get( s.targetId );
				// The burst is reported under the aircraft that was targeted, with its distance
				// from the player as the value.
				Emit( SimEventType.FlakBurst, target, s.at, HitZone.Airframe, DestroyCause.None, Vec3.Distance( s.at, player.pos ) );
				for (int k = 0; k < all.Count; k++) {
					Aircraft a = all[ k ];
					// Only the player can be damaged by AA bursts here.
					if (a != player || a.destroyed || a.taxiing) continue;
					float dist = Vec3.Distance( a.pos, s.at );
					if (dist >= AAGun.BurstRadius) continue;
					// Damage falls with the square of closeness: at half the burst radius mult is
					// 0.5 and the airframe takes 5. Only bursts with mult above 0.6 have a 35%
					// chance of an extra engine hit.
					float mult = 1 - dist / AAGun.BurstRadius;
					bool dead = a.destroyed;
					a.ApplyDamage( HitZone.Airframe, 20 * mult * mult, true );
					if (mult > 0.6f && gunRng.Value < 0.35f) a.ApplyDamage( HitZone.Engine, 12 * mult, true );
					if (a.destroyed && !dead) { a.cause = DestroyCause.Flak; Emit( SimEventType.Destroyed, a, a.pos, HitZone.Airframe, a.cause ); }
				}
			}
			for (int i = 0; i < guns.Count; i++) {
				AAGun g = guns[ i ];
				if (g.destroyed) continue;
				g.cooldown -= dt;
				if (g.cooldown > 0) continue;
				Aircraft best = null;
				float bestDist = AAGun.Range;
				for (int k = 0; k < all.Count; k++) {
					Aircraft a = all[ k ];
					// AA guns only engage the player, and only when it is airborne, clear of cloud
					// and mist, within gun range and visibility, and at least MinHeight above the
					// ground.
					if (a != player || a.destroyed || !a.Airborne || a.inCloud || a.inMist) continue;
					float dist = Vec3.Distance( a.pos, g.pos );
					if (dist >= bestDist || dist > weather.visibility) continue;
					if (a.pos.y - terrain.HeightAt( a.pos.x, a.pos.z ) < AAGun.MinHeight) continue;
					best = a; bestDist = dist;
				}
				// With no target in reach, the gun checks again after 0.5 s.
				if (best == null) { g.cooldown = 0.5f; continue; }
				g.cooldown = AAGun.Interval * gunRng.Range( 0.8f, 1.25f );
				float flight = bestDist / AAGun.ShellSpeed;
				float spread = AAGun.SpreadNear + AAGun.SpreadPerMetre * bestDist;
				// The shell is aimed at where the target will be after the shell's flight time,
				// with scatter that grows with distance and is 30% smaller vertically.
				Vec3 at = best.pos + best.vel * flight + new Vec3( gunRng.Gaussian * spread, gunRng.Gaussian * spread * 0.7f, gunRng.Gaussian * spread );
				_shells.Add( new Shell { at = at, time = flight, targetId = best.id } );
			}
		}

		private void StepBalloons( float dt ) {
			for (int i = 0; i < balloons.Count; i++) {
				Balloon b = balloons[ i ];
				// A destroyed balloon only advances its burning time.
				if (b.destroyed) { b.burning += dt; continue; }
				for (int k = 0; k < all.Count; k++) {
					Aircraft a = all[ k ];
					if (a.parked || a.destroyed || !a.Airborne) continue;
					bool bodyHit = Vec3.Distance( a.pos, b.pos ) < 13;
					// Besides striking the balloon body within 13 m, an aircraft dies on the
					// cable: horizontally within CableReach, more than 10 below the balloon and
					// above the ground. Only a body strike destroys the balloon.
					bool onCable = a.pos.y < b.pos.y - 10 && a.pos.y > b.groundY && (a.pos - b.pos).HorizontalLength < Balloon.CableReach;
					if (!bodyHit && !onCable) continue;
					a.Destroy( DestroyCause.Crashed );
					Emit( SimEventType.Destroyed, a, a.pos, HitZone.Airframe, a.cause );
					if (bodyHit) {
						b.destroyed = true;
						Raise( SimEventType.BalloonDestroyed, b.pos, i );
					}
				}
			}
		}

		private void SpawnProjectile( Aircraft owner, Vec3 pos, Vec3 vel, bool tracer ) {
			projectiles.Add( new Projectile {
				pos = pos, prev = pos, vel = vel,
				life = owner.spec.guns.lifeSeconds, ownerId = owner.id, tracer = tracer
			} );
		}

		/// <summary>
		/// Skips the owner's team and aircraft on the ground or parked; destroyed aircraft still in
		/// the air can be hit. A cheap distance check with the span plus this tick's travel comes
		/// before the exact segment test in TryHit. The hit closest to the segment start wins.
		/// </summary>
		private Aircraft FirstHit( in Projectile p, Aircraft owner, float speed, float dt, out HitZone zone, out Vec3 point ) {
			zone = HitZone.Airframe; point = p.pos;
			Aircraft best = null; float bestDistSqr = float.MaxValue;
			for (int i = 0; i < all.Count; i++) {
				Aircraft a = all[ i ];
				if (a.team == owner.team || a.onGround || a.parked) continue;
				float reach = a.spec.spanM + speed * dt;
				if ((p.pos - a.pos).SqrLength >= reach * reach) continue;
				if (!a.TryHit( p.prev, p.pos, out HitZone z, out Vec3 at )) continue;
				float dist = (at - p.prev).SqrLength;
				if (dist < bestDistSqr) { bestDistSqr = dist; best = a; zone = z; point = at; }
			}
			return best;
		}

		private bool HitGroundObject( in Projectile p, Aircraft owner ) {
			for (int i = 0; i < balloons.Count; i++) {
				Balloon b = balloons[ i ];
				if (b.destroyed) continue;
				Vec3 seg = p.pos - p.prev;
				float sqr = seg.SqrLength;
				// Finds the point of this tick's segment closest to the balloon centre. The round
				// hits when that point is within the balloon radius, and the first balloon hit
				// uses up the round.
				float t = sqr > 1e-6f ? FMath.Clamp01( Vec3.Dot( b.pos - p.prev, seg ) / sqr ) : 0f;
				if (Vec3.Distance( p.prev + seg * t, b.pos ) > Balloon.Radius) continue;
				owner.roundsHit++;
				b.health -= owner.spec.guns.damageAirframe;
				Emit( SimEventType.Hit, owner, b.pos, HitZone.Wing, DestroyCause.None, 0, p.vel );
				if (b.health <= 0) {
					b.destroyed = true;
					b.burning = 0;
					Raise( SimEventType.BalloonDestroyed, b.pos, i );
				}
				return true;
			}
			for (int i = 0; i < guns.Count; i++) {
				AAGun g = guns[ i ];
				if (g.destroyed) continue;
				// AA guns are tested only at the round's end position, against a point 1.5 above
				// the gun with a 5 m reach.
				if (Vec3.Distance( p.pos, g.pos + Vec3.Up * 1.5f ) > 5) continue;
				owner.roundsHit++;
				g.health -= owner.spec.guns.damageAirframe;
				Emit( SimEventType.GroundHit, owner, p.pos );
				if (g.health <= 0) {
					g.destroyed = true;
					Raise( SimEventType.GunDestroyed, g.pos, i );
				}
				return true;
			}
			return false;
		}

		private void StepProjectiles( float dt ) {
			Vec3 wind = Wind;
			for (int i = projectiles.Count - 1; i >= 0; i--) {
				Projectile p = projectiles[ i ];
				Aircraft owner = Get( p.ownerId );
				GunSpec spec = owner.spec.guns;
				p.prev = p.pos;
				// Speed is taken before drag and is used only to widen FirstHit's cheap distance
				// check.
				float speed = p.vel.Length;
				// Drag acts on the velocity relative to the air, so rounds drift downwind.
				Vec3 mov = p.vel - wind;
				mov -= mov * (spec.dragPerMeter * mov.Length * dt);
				p.vel = mov + wind;
				p.vel.y -= FMath.G * dt;
				p.pos += p.vel * dt;
				p.life -= dt;
				bool spent = p.life <= 0;
				Aircraft hit = FirstHit( in p, owner, speed, dt, out HitZone zone, out Vec3 at );
				if (hit != null) {
					owner.roundsHit++;
					bool wasDead = hit.destroyed;
					bool wasBurning = hit.onFire;
					float damage = zone == HitZone.Engine ? spec.damageEngine : zone == HitZone.Wing ? spec.damageWing : spec.damageAirframe;
					if (planar) damage *= DuelSim.PlanarDamageScale;
					// Tank hits do airframe damage and may also start a fire. The fire chance is
					// the gun's fireChance times the target's damageTakenScale, and 0.7 of that in
					// planar mode.
					hit.ApplyDamage( zone == HitZone.Tank ? HitZone.Airframe : zone, damage, true );
					if (zone == HitZone.Tank && !hit.onFire && !hit.destroyed && rng.Value < spec.fireChance * hit.damageTakenScale * (planar ? 0.7f : 1f)) {
						hit.onFire = true;
						hit.fireTimer = 0;
						hit.fireDiveTimer = 0;
					}
					Emit( SimEventType.Hit, hit, at, zone, DestroyCause.None, 0, p.vel );
					if (hit.onFire && !wasBurning) Emit( SimEventType.FireStart, hit, at );
					if (hit.destroyed && !wasDead) Emit( SimEventType.Destroyed, hit, hit.pos, HitZone.Airframe, hit.cause );
					spent = true;
				} else if (owner.team == PlayerId && HitGroundObject( in p, owner )) {
					spent = true;
				} else {
					float floor = terrain.HeightAt( p.pos.x, p.pos.z );
					if (p.pos.y <= floor) {
						Emit( SimEventType.GroundHit, owner, p.pos );
						spent = true;
					}
				}
				if (spent) {
					// The spent round is replaced by the last one. Because the loop runs
					// backwards, that last round has already been stepped this tick.
					int last = projectiles.Count - 1;
					projectiles[ i ] = projectiles[ last ];
					projectiles.RemoveAt( last );
				} else projectiles[ i ] = p;
			}
		}

		private void StepFlak( Aircraft a, float dt ) {
			int id = a.id;
			// Inside the arena, or once destroyed, exposure drains at twice real time and the
			// timer resets, so the first burst after leaving comes 0.6 s later.
			if (a.destroyed || !OutsideArena( a )) {
				_flakExposure[ id ] = MathF.Max( 0, _flakExposure[ id ] - 2 * dt );
				_flakTimer[ id ] = 0.6f;
				return;
			}
			_flakExposure[ id ] += dt;
			_flakTimer[ id ] -= dt;
			if (_flakTimer[ id ] > 0) return;
			float exposure = _flakExposure[ id ];
			// Longer exposure fires faster and aims tighter. The interval falls from 1.2 to 0.4 s
			// over 12 s outside, and the error falls from 160 to 28 over 14 s. After 6 s outside
			// that gives a 0.8 s interval and an error of about 103.
			_flakTimer[ id ] = FMath.Lerp( 1.2f, 0.4f, FMath.Clamp01( exposure / 12f ) );
			float error = FMath.Lerp( 160, 28, FMath.Clamp01( exposure / 14f ) );
			// Bursts scatter around the point the aircraft will reach in 0.4 s, and only bursts
			// landing within 25 of that point do damage, always 12.
			Vec3 lead = a.pos + a.vel * 0.4f;
			Vec3 at = lead + new Vec3( rng.Gaussian * error, rng.Gaussian * error * 0.6f, rng.Gaussian * error );
			float range = Vec3.Distance( at, lead );
			Emit( SimEventType.FlakBurst, a, at, HitZone.Airframe, DestroyCause.None, range );
			if (range < 25) {
				bool wasDead = a.destroyed;
				a.ApplyDamage( HitZone.Airframe, 12, true );
				if (a.destroyed && !wasDead) { a.cause = DestroyCause.Flak; Emit( SimEventType.Destroyed, a, a.pos, HitZone.Airframe, a.cause ); }
			}
		}

		private void ResolveOutcome() {
			// An outcome is set only once. Player loss is tested first, so a player destroyed or
			// wrecked in the same tick as the last enemy still loses. A pending victory returns
			// before the time limit, so a draw cannot replace it.
			if (outcome != DuelOutcome.None) return;
			if (player.destroyed || player.wrecked) { outcome = DuelOutcome.PlayerLost; return; }
			if (AllEnemiesDestroyed) {
				if (_enemyDownTime < 0) _enemyDownTime = time;
				if (time - _enemyDownTime >= victoryDelay) outcome = DuelOutcome.PlayerWon;
				return;
			}
			if (time >= timeLimit) outcome = DuelOutcome.Draw;
		}

		/// <summary>
		/// A zero vel argument means none was given, and the aircraft's own velocity is recorded
		/// instead.
		/// </summary>
		private void Emit( SimEventType type, Aircraft a, Vec3 pos, HitZone zone = HitZone.Airframe,
			DestroyCause cause = DestroyCause.None, float value = 0, Vec3 vel = default ) {
			events.Add( new SimEvent {
				type = type, aircraftId = a.id, pos = pos,
				vel = vel.SqrLength > 0 ? vel : a.vel,
				zone = zone, cause = cause, value = value
			} );
		}

		/// <summary>
		/// An AA shell that bursts at a fixed point once its remaining flight time runs out, tagged
		/// with the id of the aircraft it was aimed at.
		/// </summary>
		private struct Shell {
			public Vec3 at;
			public float time;
			public int targetId;
		}
	}
}
