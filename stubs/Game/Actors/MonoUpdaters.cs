// Stand-in for the game's update hub: steps every registered object's physics tick, once per frame.
using System.Collections.Generic;
using UnityEngine;

public class MonoUpdaters : MonoBehaviour
{
    private static readonly List<List<IMonoUpdater>> s_lists = new List<List<IMonoUpdater>>();
    private readonly List<IMonoUpdater> m_step = new List<IMonoUpdater>();

    /// <summary>Puts a class's instance list under the hub.</summary>
    public static void Register(List<IMonoUpdater> list)
    {
        if (!s_lists.Contains(list)) s_lists.Add(list);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        foreach (List<IMonoUpdater> list in s_lists)
        {
            m_step.Clear();
            m_step.AddRange(list);
            foreach (IMonoUpdater updater in m_step)
            {
                if (updater is Object unityObject && unityObject == null) continue;
                updater.CustomFixedUpdate(dt);
            }
        }
    }
}
