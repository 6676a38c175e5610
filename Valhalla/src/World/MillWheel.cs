/*
 * Turns a water mill wheel above a placed station at a speed driven by the water flow there.
 * _Ready hangs a loaded model, or a box-built placeholder, under a child node so only that child
 * rotates. _Process samples the mill's power about once per second and eases the spin toward it
 * every frame.
 */
using Godot;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.World;

public partial class MillWheel : Node3D
{
    public required PlacedStation Station { get; init; }
    public required TerrainWorld World { get; init; }

    public const float Radius = 1.3f;
    public const float Hub = 1.15f;
    private const float Spin = 0.9f;

    private float _power, _speed;
    /// <summary>
    /// Starting _asked at double.MinValue makes the first frame's gap exceed one second, so power
    /// is sampled at once.
    /// </summary>
    private double _age, _asked = double.MinValue;
    private Node3D _wheel;

    public override void _Ready()
    {
        Position = new Vector3(0f, Hub, 0f);
        _wheel = new Node3D();
        AddChild(_wheel);
        if (ResourceLoader.Exists("res://assets/stations/water_mill_wheel.glb"))
        {
            Mesh mesh = PropModels.Load("res://assets/stations/water_mill_wheel.glb");
            if (mesh != null)
            {
                _wheel.AddChild(new MeshInstance3D { Mesh = mesh });
                return;
            }
        }
        // Reached when the model file is missing or does not load as a mesh.
        _wheel.AddChild(new MeshInstance3D { Mesh = Placeholder(), MaterialOverride = World.StructureMaterial });
    }

    public override void _Process(double delta)
    {
        _age += delta;
        if (_age - _asked > 1.0)
        {
            _asked = _age;
            // Power is mill power scaled by how well the flow lines up with the station's facing;
            // with no flow the target is 0 and the wheel winds down.
            _power = World.MillPower(Station.X, Station.Z)
                   * (World.FlowAt(Station.X, Station.Z) is Flow flow
                          ? Milling.Turn(flow.DirX, flow.DirZ, Station.RotationY)
                          : 0f);
        }
        // Frame-rate independent easing: 1 - exp(-1.5·delta) is about 0.025 at 60 fps, and after
        // one second about 22% of the gap remains.
        _speed = Mathf.Lerp(_speed, _power * Spin,
                             1f - Mathf.Exp(-1.5f * (float)delta));
        if (_wheel != null)
            _wheel.RotateX(-_speed * (float)delta);
    }

    private static Mesh Placeholder()
    {
        SurfaceTool st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        Color beam = new Color(0.40f, 0.29f, 0.19f, 1).SrgbToLinear();
        Color stave = new Color(0.28f, 0.20f, 0.14f, 1).SrgbToLinear();
        const int n = 12;
        for (int s = 0; s < n; s++)
        {
            // Twelve spokes 30° apart; outward lies in the YZ plane because the wheel turns about
            // X.
            float turn = s * Mathf.Tau / n;
            Vector3 outward = new Vector3(0, Mathf.Sin(turn), Mathf.Cos(turn));
            foreach (float side in new[] { -0.32f, 0.32f })
                Box(st, new Vector3(side, 0, 0) + outward * Radius * 0.5f,
                    new Vector3(0.08f, 0.08f, Radius), -turn, stave);
            Box(st, outward * (Radius - 0.1f), new Vector3(0.72f, 0.05f, 0.34f),
                -turn, beam);
            // Rim pieces sit between spokes as chords of a 1.05 circle spanning 30°: centred at
            // 1.05·cos(15°), 2·1.05·sin(15°) long plus 0.06 so neighbours overlap, and turned a
            // quarter turn further to lie along the tangent.
            float rimTurn = turn + 0.5f * Mathf.Tau / n;
            Vector3 rimOutward = new Vector3(0, Mathf.Sin(rimTurn), Mathf.Cos(rimTurn));
            Vector3 rimMiddle = rimOutward * 1.05f * Mathf.Cos(Mathf.Pi / 12f);
            foreach (float side in new[] { -0.32f, 0.32f })
                Box(st, new Vector3(side, 0, 0) + rimMiddle,
                    new Vector3(0.09f,
                                0.12f,
                                2f * 1.05f * Mathf.Sin(Mathf.Pi / 12f) + 0.06f),
                    -(rimTurn + Mathf.Pi / 2.0f), stave);
        }
        Box(st, Vector3.Zero, new Vector3(Spin, 0.22f, 0.22f), 0, stave);
        st.GenerateNormals();
        return st.Commit();
    }

    private static void Box(SurfaceTool st, Vector3 center, Vector3 size, float turn, Color color)
    {
        Basis basis = new Basis(Vector3.Right, turn);
        Vector3 h = size / 2.0f;
        Vector3 P(float x, float y, float z)
        { return center + basis * (new Vector3(x * h.X, y * h.Y, z * h.Z)); }
        // Two triangles a-b-c and a-c-d; the colour is set before every vertex because SurfaceTool
        // gives each added vertex the current colour.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            st.SetColor(color); st.AddVertex(a); st.SetColor(color); st.AddVertex(b);
            st.SetColor(color); st.AddVertex(c);
            st.SetColor(color); st.AddVertex(a); st.SetColor(color); st.AddVertex(c);
            st.SetColor(color); st.AddVertex(d);
        }
        Quad(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1));
        Quad(P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1));
        Quad(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1));
        Quad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1));
        Quad(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1));
        Quad(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1));
    }
}
