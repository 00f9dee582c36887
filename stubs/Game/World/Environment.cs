// Stand-in for the game's environment: the day cycle, the weather of the hour, wind and the sun light.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>One weather setting.</summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_windMin = 0.1f;
    public float m_windMax = 0.5f;
    public GameObject[] m_psystems = new GameObject[0];
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public float m_dayLengthSec = 1200f;
    public float m_environmentDuration = 600f;
    private EnvSetup m_current;
    private float m_dayFraction = 0.5f;

    private void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            m_environments.Add(new EnvSetup { m_name = "Clear" });
            m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true, m_windMin = 0.4f, m_windMax = 0.8f });
            m_environments.Add(new EnvSetup { m_name = "Misty" });
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        m_dayFraction = (float)((time / m_dayLengthSec + 0.3) % 1.0);
        // Weather here cycles through the list in fixed order by elapsed time, with no biome or
        // weighting; the game's manager instead picks each period's weather by weighted chance
        // from the current biome's list.
        int index = (int)(time / m_environmentDuration) % m_environments.Count;
        m_current = m_environments[index];
        if (m_dirLight != null)
        {
            m_dirLight.transform.rotation = Quaternion.Euler(m_dayFraction * 360f - 90f, 30f, 0f);
            m_dirLight.intensity = IsDay() ? 1f : 0.1f;
        }
    }

    public EnvSetup GetCurrentEnvironment() => m_current;

    public bool IsEnvironment(List<string> names) => m_current != null && names.Contains(m_current.m_name);

    public static bool IsWet() => instance != null && instance.m_current != null && instance.m_current.m_isWet;

    public static bool IsDay() => instance == null || (instance.m_dayFraction > 0.25f && instance.m_dayFraction < 0.75f);

    public static bool IsNight() => !IsDay();

    public float GetWindIntensity()
    {
        if (m_current == null) return 0f;
        float wave = 0.5f + 0.5f * Mathf.Sin(Time.time * 0.05f);
        return Mathf.Lerp(m_current.m_windMin, m_current.m_windMax, wave);
    }

    /// <summary>The wind as a vector: direction turning slowly over the day, length the intensity.</summary>
    public Vector3 GetWindForce()
    {
        float angle = m_dayFraction * Mathf.PI * 2f;
        return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * GetWindIntensity();
    }
}

/// <summary>Stand-in for the game's audio manager: the mixer groups and the shared clips.</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixerGroup m_ambientMixer;
    public List<AudioClip> m_randomLavaNoises = new List<AudioClip>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The listener on the main camera.</summary>
    public AudioListener GetActiveAudioListener()
    {
        Camera camera = Utils.GetMainCamera();
        return camera != null ? camera.GetComponent<AudioListener>() : null;
    }
}
