// Stand-in for the game's simulation distances, in zones.
public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool DistantObjects;

    public SimulationDistance(int near, int far, bool distantObjects)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        DistantObjects = distantObjects;
    }
}
