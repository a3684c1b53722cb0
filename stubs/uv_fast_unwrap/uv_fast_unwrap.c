/* Stand-in for uv_fast_unwrap.dll, the native least-squares conformal map (LSCM) unwrapper, which
   cannot be had. It projects each island onto the plane that fits it best instead: a flat island
   unwraps exactly; a curved one is flattened along its average normal, with the overlap and
   stretch that LSCM would avoid. */
#include <math.h>

void CalculateUVCoordinates(const float *vertices, int vertCount, const unsigned short *indices, int faceCount, float *out_UVs)
{
    double n[3] = {0, 0, 0}, u[3], v[3], length;
    int f, i;
    for (f = 0; f < faceCount; f++) {
        const float *a = vertices + 3 * indices[3 * f], *b = vertices + 3 * indices[3 * f + 1], *c = vertices + 3 * indices[3 * f + 2];
        double e1[3] = {b[0] - a[0], b[1] - a[1], b[2] - a[2]}, e2[3] = {c[0] - a[0], c[1] - a[1], c[2] - a[2]};
        n[0] += e1[1] * e2[2] - e1[2] * e2[1];
        n[1] += e1[2] * e2[0] - e1[0] * e2[2];
        n[2] += e1[0] * e2[1] - e1[1] * e2[0];
    }
    length = sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
    if (length == 0) { n[0] = 0; n[1] = 0; n[2] = 1; length = 1; }
    for (i = 0; i < 3; i++) n[i] /= length;

    /* u: across the normal, from the X axis (or Y when the normal lies along X); v = n x u. */
    if (fabs(n[0]) < 0.9) { u[0] = 0; u[1] = n[2]; u[2] = -n[1]; } else { u[0] = -n[2]; u[1] = 0; u[2] = n[0]; }
    length = sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
    for (i = 0; i < 3; i++) u[i] /= length;
    v[0] = n[1] * u[2] - n[2] * u[1];
    v[1] = n[2] * u[0] - n[0] * u[2];
    v[2] = n[0] * u[1] - n[1] * u[0];

    for (i = 0; i < vertCount; i++) {
        const float *p = vertices + 3 * i;
        out_UVs[2 * i] = (float)(p[0] * u[0] + p[1] * u[1] + p[2] * u[2]);
        out_UVs[2 * i + 1] = (float)(p[0] * v[0] + p[1] * v[1] + p[2] * v[2]);
    }
}
