// Stand-in for UnityEngine's Terrain, TerrainData and TerrainLayer (not Unity's code): size, layers and a splat map
// as plain data.
namespace UnityEngine
{
    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
    }

    public sealed class TerrainData : Object
    {
        int m_W = 16;
        int m_H = 16;
        float[,,] m_Alpha = new float[16, 16, 1];

        public Vector3 size { get; set; } = new Vector3(100f, 30f, 100f);
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        public int alphamapWidth => m_W;
        public int alphamapHeight => m_H;

        // Weights [y, x, layer] of the block starting at (x, y).
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int layers = m_Alpha.GetLength(2);
            float[,,] r = new float[height, width, layers];
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    for (int l = 0; l < layers; l++)
                    {
                        r[j, i, l] = m_Alpha[y + j, x + i, l];
                    }
                }
            }
            return r;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }
}
