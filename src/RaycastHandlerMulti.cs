/*
 * Turns a shot's conditions into a deflected raycast from the emitter and reports the outcome to
 * the multiplayer layer. Start copies each condition range from the MultiplayerManager on
 * objectContainingMainScript, so castRay relies on Start having run first. castRay adds a linear
 * offset per condition to pitch or yaw, scales both by the manager's multiplier, rotates the
 * emitter's forward vector and casts up to 1000 units. A marker moves to the hit point and is
 * sized and coloured by outcome: a target hit also sends HIT, while a pole or anything else sends
 * MISS.
 */
using UnityEngine;
using UnityEngine.UI;

public class RaycastHandlerMulti : MonoBehaviour
{
	private MultiplayerManager multiplayerManager;

	public GameObject rayEmitter;
	public GameObject hitbox;
	public GameObject objectContainingMainScript;
	public ParticleSystem targetExplosion;
	public AudioSource hitSound;
	public Text debugText1;
	public Text debugText2;

    /// <summary>
    /// Fixed marker scale used when the ray lands on something that is neither a target nor a pole.
    /// </summary>
    private uint missHitboxSize = 6;
    /// <summary>
    /// Target and pole markers scale linearly from this size at minDistance to maxHitHitboxSize at
    /// maxDistance.
    /// </summary>
    private uint minHitHitboxSize = 1;
    private uint maxHitHitboxSize = 4;
    /// <summary>
    /// Each min/max pair is a divisor in castRay, so equal values give infinite or NaN offsets
    /// rather than an exception.
    /// </summary>
    private uint minDistance;
    private uint maxDistance;
    private uint minElevation;
    private uint maxElevation;
    private uint minTemperature;
    private uint maxTemperature;
    private uint minWindSpeed;
    private uint maxWindSpeed;
    private uint minAirbornParticulate;
    private uint maxAirbornParticulate;
    private float hitSoundDelayTime = 0.2f;

    /// <summary>
    /// These one-byte codes are what SendMyUpdate sends for a shot's outcome.
    /// </summary>
    public static byte MISS = 0x01;
    public static byte HIT = 0x00;

    void Start()
    {
    	multiplayerManager = objectContainingMainScript.GetComponent<MultiplayerManager>();
        minDistance = multiplayerManager.minDistance;
        maxDistance = multiplayerManager.maxDistance;
        minElevation = multiplayerManager.minElevation;
        maxElevation = multiplayerManager.maxElevation;
        minTemperature = multiplayerManager.minTemperature;
        maxTemperature = multiplayerManager.maxTemperature;
        minWindSpeed = multiplayerManager.minWindSpeed;
        maxWindSpeed = multiplayerManager.maxWindSpeed;
        minAirbornParticulate = multiplayerManager.minAirbornParticulate;
        maxAirbornParticulate = multiplayerManager.maxAirbornParticulate;
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void castRay(uint distance, uint elevation, uint temperature, uint windSpeed, uint windDirection,
                uint airbornParticulate)
    {
    	RaycastHit hit;
    	Vector3 direction = rayEmitter.transform.forward;
    	float v_angle = 0;
    	float h_angle = 0;

    	// Each offset is cast to float before subtracting, so uint ranges cannot wrap. Distance
    	// gives 0 at minDistance and -5 at maxDistance: with 100–500 and distance 300, that is
    	// 5/-400·300 − 5/-400·100 = -2.5. Elevation and temperature give 0 at their max and -2 at
    	// their min. Wind and particulate give 0 at their min and -2 at their max. Values outside
    	// a range extrapolate linearly.
    	float v_angle_distance = ((5f / ((float)minDistance - (float)maxDistance) * distance) - (5f / ((float)minDistance - (float)maxDistance) * minDistance));
    	float v_angle_elevation = ((-2f / ((float)minElevation - (float)maxElevation) * elevation) - (-2f / ((float)minElevation - (float)maxElevation) * maxElevation));
    	float v_angle_temperature = ((-2f / ((float)minTemperature - (float)maxTemperature) * temperature) - (-2f / ((float)minTemperature - (float)maxTemperature) * maxTemperature));
    	float h_angle_wind = ((2f / ((float)minWindSpeed - (float)maxWindSpeed) * windSpeed) - (2f / ((float)minWindSpeed - (float)maxWindSpeed) * minWindSpeed));
    	float v_angle_airborn_particulate = ((2f / ((float)minAirbornParticulate - (float)maxAirbornParticulate) * airbornParticulate) - (2f / ((float)minAirbornParticulate - (float)maxAirbornParticulate) * minAirbornParticulate));

    	v_angle += v_angle_distance;
    	v_angle += v_angle_elevation;
    	v_angle += v_angle_temperature;
    	v_angle += v_angle_airborn_particulate;

        // Only direction 0 flips the sign of the wind yaw; every other value shares one sign.
        if (windDirection == 0) // west
        {
            h_angle -= h_angle_wind;
        }
        else // east, north or south
        {
        	h_angle += h_angle_wind;
        }

        // Both axes use the same multiplier, so it scales the whole deflection without changing
        // its direction.
        v_angle *= multiplayerManager.environmentEffectMultiplier;
        h_angle *= multiplayerManager.environmentEffectMultiplier;

        // X is pitch and Y is yaw about the world's axes, as the aim turns in MultiplayerManager:
        // the emitter looks down -z, so the negative pitches above lower the shot.
        direction = Quaternion.Euler(v_angle, h_angle, 0) * direction;

        // If nothing is hit within 1000 units, the marker stays put and no update is sent.
        if (Physics.Raycast(rayEmitter.transform.position, direction, out hit, 1000f))
        {
        	hitbox.transform.position = hit.point;

        	if (hit.transform.gameObject.CompareTag("target"))
	        {
	            // With distances 100–500 and distance 300, the size is 3·300/400 + (1 − 3·100/400)
	            // = 2.5.
	            float hitHitboxSize = ((float)maxHitHitboxSize - (float)minHitHitboxSize) * distance / ((float)maxDistance - (float)minDistance) + 
                        ((float)minHitHitboxSize - (((float)maxHitHitboxSize - (float)minHitHitboxSize) * minDistance / ((float)maxDistance - (float)minDistance)));
	            hitbox.transform.localScale = new Vector3(hitHitboxSize, hitHitboxSize, hitHitboxSize);
	            hitbox.GetComponent<MeshRenderer>().material.color = Color.green;

	            hitSound.pitch = Random.Range(0.6f, 1.8f);
	            hitSound.volume = Random.Range(0.75f, 1.0f);
	            hitSound.PlayDelayed(hitSoundDelayTime);

	            targetExplosion.transform.position = hit.point;
		        targetExplosion.Play();

	            // Deactivating the target removes it from later raycasts and marks it destroyed
	            // locally.
	            hit.transform.gameObject.SetActive(false);

	            // The HIT byte goes out before the local destroyed handler runs and the hit count
	            // rises.
	            MultiplayerController.Instance.SendMyUpdate(RaycastHandlerMulti.HIT);
	            MultiplayerController.Instance.handleEnemyTargetDestroyedEvent();
	            multiplayerManager.myHits += 1;
	        }

	        else if (hit.transform.gameObject.CompareTag("pole"))
	        {
	            // Pole hits use the same distance-scaled size as target hits but count as a miss
	            // and get a red marker.
	            float poleHitHitboxSize = ((float)maxHitHitboxSize - (float)minHitHitboxSize) * distance / ((float)maxDistance - (float)minDistance) + 
                        ((float)minHitHitboxSize - (((float)maxHitHitboxSize - (float)minHitHitboxSize) * minDistance / ((float)maxDistance - (float)minDistance)));
	            hitbox.transform.localScale = new Vector3(poleHitHitboxSize, poleHitHitboxSize, poleHitHitboxSize);
	            hitbox.GetComponent<MeshRenderer>().material.color = Color.red;

	            MultiplayerController.Instance.SendMyUpdate(RaycastHandlerMulti.MISS);
            	MultiplayerController.Instance.handleMissEvent();
	        }

	        else
	        {
	            hitbox.transform.localScale = new Vector3(missHitboxSize, missHitboxSize, missHitboxSize);
	            hitbox.GetComponent<MeshRenderer>().material.color = Color.red;

	            MultiplayerController.Instance.SendMyUpdate(RaycastHandlerMulti.MISS);
            	MultiplayerController.Instance.handleMissEvent();
	        }
        }
    }
}
