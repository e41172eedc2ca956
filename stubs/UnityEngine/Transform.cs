// Stand-in for Unity's Transform: a parent tree with local position, rotation and scale, and the
// world-space maths the plugin uses.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class Transform : Component, IEnumerable
{
    public Transform parent { get; private set; }
    internal List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform root => parent is null ? this : parent.root;
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    internal IEnumerable<GameObject> Tree() => children.SelectMany(c => c.Tree()).Prepend(gameObject);

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        var (position, rotation, scale) = (this.position, this.rotation, lossyScale);
        parent?.children.Remove(this);
        parent = p;
        p?.children.Add(this);
        if (!worldPositionStays) return;
        SetPositionAndRotation(position, rotation);
        var parentScale = p?.lossyScale ?? Vector3.one;
        localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
    }

    public Transform Find(string path)
    {
        var found = this;
        foreach (var part in path.Split('/'))
            if ((found = found?.children.FirstOrDefault(c => c.name == part)) is null) return null;
        return found;
    }

    public bool IsChildOf(Transform other) => this == other || parent is not null && parent.IsChildOf(other);

    public Vector3 position
    {
        get => parent is null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent is null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    /// <summary>
    /// Multiplies scales axis by axis and ignores rotation between levels, unlike Unity, whose
    /// lossy scale comes from the world matrix and differs under a rotated, non-uniformly scaled
    /// parent.
    /// </summary>
    public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;

    public Matrix4x4 localToWorldMatrix =>
        parent is null ? Matrix4x4.TRS(localPosition, localRotation, localScale)
            : parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
    public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
    public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
    public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
}
