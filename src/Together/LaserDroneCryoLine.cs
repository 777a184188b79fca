using UnityEngine;

namespace Together;

/// <summary>
/// The cryo beam a laser drone fires, as every peer draws it: the line thins out over a short time and
/// is then removed.
/// </summary>
internal sealed class LaserDroneCryoLine : MonoBehaviour
{
    private const float Life = 0.5f;

    private LineRenderer _line;
    private float _startWidth;
    private float _endWidth;
    private float _age;

    private void Start()
    {
        _line = GetComponent<LineRenderer>();
        if (_line != null)
        {
            _startWidth = _line.startWidth;
            _endWidth = _line.endWidth;
        }
    }

    private void Update()
    {
        _age += Time.deltaTime;
        float left = Mathf.Clamp01(1f - _age / Life);
        if (_line != null)
        {
            _line.startWidth = _startWidth * left;
            _line.endWidth = _endWidth * left;
        }
        if (_age >= Life)
        {
            Destroy(gameObject);
        }
    }
}
