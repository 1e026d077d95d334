// Stand-in for the game's classes that the plug-in patches and reads. Each keeps just the state
// that the game (here the example or a test) sets and the effect that can be read off: velocity,
// stamina and mass.
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public bool m_dead, m_teleporting, m_onGround = true, m_swimming, m_riding;
    public Collider m_lastGroundCollider;
    public bool m_walk;
    public Vector3 m_moveDir = new Vector3(1f, 0f, 0f);
    public Vector3 m_velocity;

    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_swimming;
    public bool IsRiding() => m_riding;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    private void UpdateWalking(float dt)
    {
        float speed = m_walk ? m_walkSpeed : CheckRun(m_moveDir, dt) ? m_runSpeed : m_speed;
        m_velocity = m_moveDir * speed;
    }

    protected virtual bool CheckRun(Vector3 moveDir, float dt) => false;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public float m_runStaminaDrain = 10f;
    public float m_stamina = 100f;
    public bool m_run;

    /// <summary>
    /// A wanted sprint spends stamina while some is left.
    /// </summary>
    protected override bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_run || m_stamina <= 0f)
            return false;
        m_stamina -= m_runStaminaDrain * dt;
        return true;
    }
}

public class Heightmap : MonoBehaviour
{
    public Texture2D m_paintMask;

    public Texture2D GetPaintMask() => m_paintMask;

    /// <summary>
    /// One mask cell spans one world unit, counted from the heightmap's position along x and z.
    /// </summary>
    public void WorldToVertexMask(Vector3 point, out int x, out int y)
    {
        x = (int)(point.x - transform.position.x);
        y = (int)(point.z - transform.position.z);
    }

    public Color GetPaintMask(int x, int y) => m_paintMask.GetPixel(x, y);
}

public class Piece : MonoBehaviour
{
}

public class ZNetView : MonoBehaviour
{
    public bool m_owner = true;

    public bool IsValid() => this;
    public bool IsOwner() => m_owner;
}

public class Vagon : MonoBehaviour
{
    public ZNetView m_nview;
    public ConfigurableJoint m_attachJoin;
    public Rigidbody m_body;
    public float m_baseMass = 20f;
    public float m_load;

    private void UpdateMass() => SetMass(m_baseMass + m_load);

    private void SetMass(float mass) => m_body.mass = mass;

    // The game's per-frame and destroy work is not needed here; the plug-in patches both calls.
    private void Update()
    {
    }

    private void OnDestroy()
    {
    }
}
