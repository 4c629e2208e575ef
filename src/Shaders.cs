/*
 * GLSL source strings for a two-pass renderer, held as C# constants. ObjVS takes per-vertex
 * position, normal, aux and material id, plus five per-instance vec4s: i0 to i3 form the model
 * matrix and i4 packs hue, weight, amplitude and quilt code. It can bend the mesh by kind (0 and 9
 * push along in_aux, 4 sways, 6 breathes) and passes matching named outputs to ObjFS. BgVS emits
 * one oversized triangle from gl_VertexID 0, 1, 2 at (-1,-1), (3,-1) and (-1,3), which covers the
 * screen for BgFS and PostFS. The object and background shaders share T and the c0, c1, c2
 * palette, and PostFS then reads the HDR texture at mip levels 3 to 6, so those levels must hold
 * downsampled scene data before it runs.
 */
namespace HoppySaver {
    /// <summary>All GLSL sources for the scene, kept outside the engine code.</summary>
    static class Shaders {
        // Two passes: every object draws into an HDR target, then a fullscreen
        // pass blooms it and converts to the output (HDR10 PQ or plain SDR).

        // ---------------- instanced object shaders ----------------
        public const string ObjVS = @"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec3 in_aux; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm, T; uniform int kind;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec3 v_on; out vec3 v_aux; flat out float v_mat; out float v_hue; out float v_w; out float v_a; out float v_t;
void main(){
    vec3 p = in_pos, n = in_nrm;
    float A = i4.z, ph = i4.x*40.0;
    if (kind == 0 || kind == 9) p += in_aux*A;
    if (kind == 4 && (in_mat < 16.5 || in_mat > 17.5)) {
        float k = smoothstep(0.10, 0.45, p.y);
        float a = 0.10*sin(T*1.6 + ph)*k, b = 0.06*sin(T*1.1 + ph*0.7)*k;
        vec3 q = p - vec3(0.0, 0.10, 0.0);
        q = vec3(q.x*cos(a) - q.y*sin(a), q.x*sin(a) + q.y*cos(a), q.z);
        q = vec3(q.x, q.y*cos(b) - q.z*sin(b), q.y*sin(b) + q.z*cos(b));
        p = q + vec3(0.0, 0.10, 0.0);
        n = vec3(n.x*cos(a) - n.y*sin(a), n.x*sin(a) + n.y*cos(a), n.z);
    }
    if (kind == 6 && in_mat > 19.5 && in_mat < 20.5) {          // tulip petals breathe open and closed
        float o = 0.04*sin(T*0.9 + ph)*smoothstep(0.0, 0.6, p.y);
        p.xz *= 1.0 + o;
    }
    mat4 M = view*mat4(i0, i1, i2, i3);
    vec4 q = M*vec4(p*norm, 1.0);
    v_pos = q.xyz; v_nrm = mat3(M)*n; v_obj = in_pos; v_on = in_nrm; v_aux = in_aux; v_mat = in_mat; v_hue = i4.x; v_w = i4.y; v_a = A; v_t = i4.w;
    gl_Position = proj*q;
}";

        /// <summary>
        /// Shades each instanced object in linear light by testing v_mat against half-integer
        /// bounds, so material ids are whole numbers from 0 to 25 and anything above 25.5 falls to
        /// the final dark branch. candy maps fract(s)*8 onto eight colours, so s = 0.3 gives k = 2,
        /// mint. v_t packs a quilt code and amount: v_t = 4.5 gives tcode 2 (yellow) and tamt 0.5,
        /// a 0.47 mix. Objects deeper than camD+0.8 fade toward 35% brightness, reached at
        /// camD+3.0.
        /// </summary>
        public const string ObjFS = @"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD, norm;
uniform vec3 c0, c1, c2;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec3 v_on; in vec3 v_aux; flat in float v_mat; in float v_hue; in float v_w; in float v_a; in float v_t;
out vec4 frag;
const vec3 KEY = vec3(0.4472, 0.7454, 0.4969);
const vec3 KEY2 = vec3(-0.62, 0.45, 0.64);
const vec3 WHT = vec3(0.93, 0.92, 0.95), GLD = vec3(1.0, 0.74, 0.26);
// saturated spring candy colours: hot pink, sunny yellow, mint, sky blue, violet, tangerine, lime, coral
vec3 candy(float s){
    int k = int(floor(fract(s)*8.0));
    if (k == 0) return vec3(1.0, 0.10, 0.50);
    if (k == 1) return vec3(1.0, 0.80, 0.04);
    if (k == 2) return vec3(0.05, 1.0, 0.55);
    if (k == 3) return vec3(0.10, 0.55, 1.0);
    if (k == 4) return vec3(0.60, 0.15, 1.0);
    if (k == 5) return vec3(1.0, 0.42, 0.04);
    if (k == 6) return vec3(0.45, 1.0, 0.10);
    return vec3(1.0, 0.30, 0.35);
}
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*0.15, c0*0.8, smoothstep(0.2, 1.0, y)) + c1*0.6*pow(max(R.z, 0.0), 3.0);
    e += vec3(12.0, 11.5, 11.0)*pow(max(dot(R, KEY), 0.0), 300.0);
    e += vec3(8.0, 1.6, 5.0)*pow(max(dot(R, normalize(vec3(-0.8, 0.1, 0.5))), 0.0), 160.0);   // pink and aqua studio strips
    e += vec3(1.5, 7.0, 8.0)*pow(max(dot(R, normalize(vec3(0.8, -0.1, 0.5))), 0.0), 160.0);
    e += c1*3.0*smoothstep(0.985, 1.0, abs(sin(atan(R.y, R.x)*3.0 + T*0.4)))*smoothstep(0.0, 0.3, R.z);
    return e;
}
vec3 fresnel(vec3 F0, float c){ return F0 + (1.0 - F0)*pow(1.0 - c, 5.0); }
float ggx(float NdH, float a){ float a2 = a*a; float d = NdH*NdH*(a2 - 1.0) + 1.0; return a2/(PI*d*d + 1e-6); }
vec3 light(vec3 N, vec3 V, vec3 L, vec3 lc, vec3 alb, float rough, float metal){
    vec3 H = normalize(L + V);
    float NdL = max(dot(N, L), 0.0), NdV = max(dot(N, V), 1e-3), NdH = max(dot(N, H), 0.0);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    float a = max(rough*rough, 0.002);
    vec3 F = fresnel(F0, max(dot(H, V), 0.0));
    float k = a*0.5;
    float G = (NdL/(NdL*(1.0 - k) + k))*(NdV/(NdV*(1.0 - k) + k));
    vec3 spec = ggx(NdH, a)*F*G/(4.0*NdL*NdV + 1e-4);
    vec3 diff = alb*(1.0 - metal)*(1.0 - F)/PI;
    return (diff + spec)*lc*NdL*PI;
}
vec3 shade(vec3 N, vec3 V, vec3 alb, float rough, float metal){
    vec3 col = vec3(0.0);
    col += light(N, V, KEY, vec3(1.6, 1.5, 1.45), alb, rough, metal);
    col += light(N, V, normalize(KEY2), vec3(1.0, 0.95, 1.0)*0.9, alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*2.0*(1.0 + 1.2*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(0.6, -0.4, -0.5)), c1*1.4, alb, rough, metal);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2, c0, N.y*0.5 + 0.5)*0.16;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
// a hot specular glint off the key lights that reaches the 2000-nit peak; tint keeps it coloured
vec3 glint(vec3 N, vec3 V, float pw, float salt, vec3 tint){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, KEY), 0.0), pw) + 0.6*pow(max(dot(R, normalize(KEY2)), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*4.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 10.0);
    return tint*30.0*sp*(1.0 + tw);
}
vec3 glitter(vec3 p, float sc, float dens, vec3 tint){
    vec3 c = floor(p*sc);
    float h = h13(c);
    float on = step(1.0 - dens, h)*pow(0.5 + 0.5*sin(T*3.0 + h*80.0), 16.0);
    return tint*28.0*on;
}
vec3 goldMetal(vec3 N, vec3 V, float rough, float gl, float rim, float pulse){
    return shade(N, V, GLD, rough, 1.0) + glint(N, V, 90.0, v_hue, vec3(1.0, 0.75, 0.25))*gl*(0.6 + 0.8*v_w)
         + vec3(1.4, 0.9, 0.2)*rim*0.5*pulse;
}
// a lacquered Easter egg: colour and pattern from its seed; u = height -1..1, a = angle round it 0..1
vec3 eggPaint(float seed, float u, float a, out float metal, out float gold){
    vec3 base = candy(seed), acc = candy(seed + 0.375), acc2 = candy(seed + 0.625);
    int pat = int(floor(fract(seed*7.31 + 0.13)*5.0));
    metal = 0.0; gold = 0.0;
    vec3 c = base;
    if (pat == 0) {                                   // bold stripes with gold pinlines
        float f = fract(u*2.2 + 0.25);
        c = f < 0.5 ? base : acc;
        gold = smoothstep(0.035, 0.0, min(abs(f - 0.5), min(f, 1.0 - f)));
    } else if (pat == 1) {                            // a zigzag band round the middle, white edges
        float z = 0.22*abs(fract(a*9.0)*2.0 - 1.0) - 0.11;
        float d = abs(u - z);
        c = d < 0.20 ? acc : base;
        c = mix(c, vec3(1.0), smoothstep(0.03, 0.0, abs(d - 0.20)));
        c = mix(c, acc2, smoothstep(0.30, 0.28, abs(u - 0.62))*step(0.5, fract(a*18.0)));
    } else if (pat == 2) {                            // polka dots
        vec2 g = vec2(a*14.0, u*4.5);
        g.x += 0.5*step(0.5, fract(g.y*0.5));
        float d = length((fract(g) - 0.5)*vec2(1.0, 1.4));
        c = d < 0.28 ? acc : base;
        c = mix(c, vec3(1.0), smoothstep(0.03, 0.0, abs(d - 0.28))*0.8);
    } else if (pat == 3) {                            // two-tone with a wavy seam and a gold line
        float w = 0.12*sin(a*6.2831853*4.0);
        c = u > w ? acc : base;
        gold = smoothstep(0.045, 0.0, abs(u - w));
        c = mix(c, acc2, smoothstep(0.16, 0.12, length(vec2(fract(a*8.0) - 0.5, (u + 0.55)*2.0)*vec2(1.0, 0.9))));
    } else {                                          // foil-wrapped chocolate egg
        metal = 1.0;
        c = mix(base, vec3(1.0), 0.15);
    }
    return c;
}
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 0.8*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.5);
    vec3 col;
    if (m < 0.5) {                                   // soft white bunny fur with a pastel halo
        float st = 0.92 + 0.08*sin(v_obj.x*120.0 + v_obj.y*70.0)*sin(v_obj.y*95.0 - v_obj.z*60.0);
        col = shade(N, V, WHT*st, 0.65, 0.0) + mix(c0, vec3(1.0), 0.35)*rim*1.3*pulse;
        col += glitter(v_obj, 90.0, 0.02, vec3(1.0, 0.95, 1.0))*0.25;
    } else if (m < 1.5) {                            // glossy white: eyes, teeth, tummy, cheeks
        col = shade(N, V, vec3(0.97, 0.97, 0.96), 0.3, 0.0) + vec3(1.0)*rim*0.4 + glint(N, V, 80.0, v_hue, vec3(1.0))*0.25;
    } else if (m < 2.5) {                            // pink: inner ears, nose, toe pads
        col = shade(N, V, vec3(1.0, 0.30, 0.58), 0.35, 0.0) + vec3(2.4, 0.6, 1.4)*rim*0.6*pulse + glint(N, V, 90.0, v_hue, vec3(1.0, 0.6, 0.8))*0.35;
    } else if (m < 3.5) {
        col = shade(N, V, vec3(0.02), 0.3, 0.0);
    } else if (m < 4.5) {
        col = goldMetal(N, V, 0.15, 0.8, rim, pulse);
    } else if (m < 5.5) {                            // big glossy eyes with HDR catch-lights
        col = shade(N, V, vec3(0.012, 0.008, 0.03), 0.05, 0.0) + glint(N, V, 180.0, v_hue, vec3(1.0))*0.5;
    } else if (m < 6.5) {
        col = shade(N, V, vec3(1.0, 0.40, 0.58), 0.6, 0.0) + vec3(0.6, 0.1, 0.3)*rim;
    } else if (m < 7.5) {
        col = vec3(0.10, 0.01, 0.03);
    } else if (m < 8.5) {                            // satin ribbon bows
        vec3 bc = mix(vec3(0.55, 0.12, 1.0), candy(v_hue*3.0 + 0.5), 0.35);
        col = shade(N, V, bc, 0.22, 0.0) + bc*2.2*rim*pulse + glint(N, V, 50.0, v_hue, mix(bc, vec3(1.0), 0.5))*0.45;
    } else if (m < 9.5) {                            // woven wicker
        float ang = atan(v_obj.z, v_obj.x);
        float wv = sin(ang*48.0)*sin(v_obj.y*70.0);
        float rib = 0.75 + 0.25*smoothstep(-0.2, 0.2, wv);
        col = shade(N, V, vec3(0.86, 0.55, 0.20)*rib, 0.55, 0.0) + vec3(1.6, 1.0, 0.4)*rim*0.4;
    } else if (m < 10.5) {                           // shiny cellophane Easter grass, iridescent
        vec3 g = mix(vec3(0.10, 0.95, 0.25), vec3(0.65, 1.0, 0.15), 0.5 + 0.5*sin(v_obj.x*40.0 + v_obj.z*31.0));
        col = shade(N, V, g, 0.12, 0.0) + g*1.6*rim*pulse + glint(N, V, 70.0, v_hue, mix(g, vec3(1.0), 0.4))*0.5;
        col += glitter(v_obj, 45.0, 0.12, mix(g, vec3(1.0), 0.5))*0.7;
    } else if (m < 11.5) {                           // decorated eggs
        float mt, gd;
        vec3 c = eggPaint(v_aux.x*2.3 + v_hue*1.618, v_aux.y, v_aux.z, mt, gd);
        if (mt > 0.5) {
            vec3 Nc = normalize(N + 0.35*(vec3(h13(floor(v_obj*38.0)), h13(floor(v_obj*38.0) + 3.1), h13(floor(v_obj*38.0) + 7.7)) - 0.5));
            col = shade(Nc, V, c, 0.18, 1.0) + glint(Nc, V, 90.0, v_hue, mix(c, vec3(1.0), 0.4))*0.9 + c*rim*1.5*pulse;
            col += glitter(v_obj, 40.0, 0.10, mix(c, vec3(1.0), 0.5));
        } else {
            col = shade(N, V, c, 0.22, 0.0) + c*rim*1.6*pulse + glint(N, V, 140.0, v_hue, mix(c, vec3(1.0), 0.5))*0.8;
            col = mix(col, goldMetal(N, V, 0.12, 1.0, rim, pulse), gd);
        }
    } else if (m < 12.5) {                           // glossy milk chocolate
        col = shade(N, V, vec3(0.30, 0.12, 0.045), 0.16, 0.0) + vec3(1.4, 0.6, 0.2)*rim*0.5*pulse;
        col += glint(N, V, 140.0, v_hue, vec3(1.0, 0.82, 0.65))*0.6;
    } else if (m < 13.5) {
        col = shade(N, V, vec3(0.09, 0.035, 0.015), 0.25, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0, 0.8, 0.7))*0.3;
    } else if (m < 14.5) {                           // crinkled metallic foil, colour per object
        vec3 fc = mix(candy(v_hue*5.0), vec3(1.0, 0.25, 0.60), 0.4);
        vec3 Nc = normalize(N + 0.30*(vec3(h13(floor(v_obj*45.0)), h13(floor(v_obj*45.0) + 3.1), h13(floor(v_obj*45.0) + 7.7)) - 0.5));
        col = shade(Nc, V, fc, 0.15, 1.0) + glint(Nc, V, 80.0, v_hue, mix(fc, vec3(1.0), 0.4)) + fc*rim*1.4*pulse;
        col += glitter(v_obj, 50.0, 0.12, mix(fc, vec3(1.0), 0.5));
    } else if (m < 15.5) {                           // fluffy yellow chick
        float st = 0.9 + 0.1*sin(v_obj.x*110.0 + v_obj.y*80.0)*sin(v_obj.z*90.0 - v_obj.y*50.0);
        col = shade(N, V, vec3(1.0, 0.80, 0.06)*st, 0.75, 0.0) + vec3(2.6, 2.0, 0.4)*rim*0.7*pulse;
        col += glitter(v_obj, 80.0, 0.03, vec3(1.0, 0.95, 0.6))*0.4;
    } else if (m < 16.5) {
        col = shade(N, V, vec3(1.0, 0.45, 0.02), 0.3, 0.0) + vec3(2.0, 0.8, 0.1)*rim*0.5 + glint(N, V, 90.0, v_hue, vec3(1.0, 0.8, 0.5))*0.4;
    } else if (m < 17.5) {                           // eggshell, speckled, glowing at the cracked rim
        float sp = step(0.93, h13(floor(v_obj*60.0)));
        col = shade(N, V, mix(vec3(0.97, 0.95, 0.90), vec3(0.75, 0.62, 0.50), sp*0.6), 0.4, 0.0) + mix(c1, vec3(1.0), 0.5)*rim*0.8*pulse;
    } else if (m < 18.5) {                           // carrot: glossy tangerine with darker growth rings
        float ring = 0.85 + 0.15*sin(v_obj.y*70.0 + v_obj.x*20.0);
        col = shade(N, V, vec3(1.0, 0.36, 0.02)*ring, 0.35, 0.0) + vec3(2.6, 0.9, 0.1)*rim*0.6*pulse + glint(N, V, 80.0, v_hue, vec3(1.0, 0.7, 0.4))*0.4;
    } else if (m < 19.5) {
        col = shade(N, V, vec3(0.12, 0.72, 0.10), 0.35, 0.0) + vec3(0.6, 2.2, 0.4)*rim*0.5*pulse + glitter(v_obj, 70.0, 0.03, vec3(0.8, 1.0, 0.8))*0.5;
    } else if (m < 20.5) {                           // tulip petals, each tulip its own colour, glowing from inside
        vec3 pc = candy(floor(v_hue*7.0)/8.0 + 0.0625);
        float up = smoothstep(-0.1, 0.6, v_obj.y);
        vec3 alb = mix(pc*0.75, mix(pc, vec3(1.0), 0.25), up);
        col = shade(N, V, alb, 0.3, 0.0) + pc*(0.5 + 1.8*rim)*pulse + glint(N, V, 90.0, v_hue, mix(pc, vec3(1.0), 0.5))*0.45;
        col += glitter(v_obj, 70.0, 0.04, vec3(1.0))*0.6;
    } else if (m < 21.5) {
        col = shade(N, V, vec3(0.10, 0.55, 0.06), 0.5, 0.0) + vec3(0.3, 1.5, 0.3)*rim*0.3;
    } else if (m < 22.5) {                           // jelly beans: translucent candy shells, bright glints
        vec3 jc = candy(v_aux.x*3.0 + v_hue*2.0);
        vec3 F = fresnel(vec3(0.05), nv);
        col = jc*0.12 + jc*1.6*pow(nv, 2.0)*(0.8 + 0.6*kick) + shade(N, V, jc*0.4, 0.08, 0.0)*0.6;
        col += env(reflect(-V, N))*F + glint(N, V, 200.0, v_hue + v_aux.x, mix(jc, vec3(1.0), 0.6))*1.1 + jc*rim*1.5;
        col += step(0.75, fract(v_aux.x*5.3))*step(0.96, h13(floor(v_obj*70.0)))*vec3(1.2);      // speckled gourmet beans
    } else if (m < 23.5) {                           // swirl lollipop: three bands spiralling slowly round
        vec2 q = v_aux.xy;
        float r = length(q), ang = atan(q.y, q.x)/(2.0*PI);
        float sw = fract(ang*3.0 + r*2.6 - T*0.12);
        vec3 ca = candy(v_hue*4.0), cb = candy(v_hue*4.0 + 0.375);
        vec3 c = sw < 0.34 ? ca : sw < 0.67 ? vec3(1.0) : cb;
        if (v_aux.z > 1.5) c = mix(ca, vec3(1.0), 0.3);
        col = shade(N, V, c, 0.1, 0.0) + c*(0.35 + 0.6*kick) + c*rim*1.5*pulse + glint(N, V, 180.0, v_hue, mix(c, vec3(1.0), 0.6))*0.9;
    } else if (m < 24.5) {
        col = shade(N, V, vec3(0.95, 0.95, 0.93), 0.4, 0.0);
    } else if (m < 25.5) {                           // butterfly wings: glowing gradient, eye spots, iridescent edge
        vec3 wa = candy(v_hue*6.0), wb = candy(v_hue*6.0 + 0.25);
        vec2 q = vec2(abs(v_obj.x), v_obj.y);
        float d = length(q);
        vec3 c = mix(wa, wb, smoothstep(0.15, 0.75, d));
        float e1 = length(q - vec2(0.56, 0.30)), e2 = length(q - vec2(0.32, -0.44));
        float eye = smoothstep(0.10, 0.08, min(e1, e2*1.2));
        float pupil = smoothstep(0.05, 0.035, min(e1, e2*1.2));
        c = mix(c, vec3(1.0, 0.95, 0.4), eye); c = mix(c, vec3(0.05, 0.02, 0.10), pupil);
        float vein = smoothstep(0.02, 0.0, abs(fract(atan(q.y, q.x)*3.0/PI + 0.5) - 0.5)*d*1.5)*0.6;
        c = mix(c, c*0.25, vein);
        vec3 iri = 0.5 + 0.5*cos(6.2831*(nv*1.2 + vec3(0.0, 0.33, 0.67)) + v_hue*10.0);
        col = shade(N, V, c, 0.3, 0.0) + c*(0.6 + 0.8*kick)*pulse + iri*rim*1.8 + glitter(v_obj, 60.0, 0.06, mix(c, vec3(1.0), 0.6))*0.8;
    } else {
        col = shade(N, V, vec3(0.05, 0.025, 0.08), 0.25, 0.0) + glint(N, V, 90.0, v_hue, vec3(0.9, 0.8, 1.0))*0.3;
    }
    float tcode = floor(v_t*0.5), tamt = v_t - tcode*2.0;
    if (tcode > 0.5) {                               // egg quilt: each object washed in its quilt colour
        vec3 tc = tcode < 1.5 ? vec3(1.0, 0.18, 0.58) : tcode < 2.5 ? vec3(1.0, 0.82, 0.06) : tcode < 3.5 ? vec3(0.10, 1.0, 0.62) : vec3(0.52, 0.30, 1.0);
        float lum = dot(col, vec3(0.2627, 0.6780, 0.0593));
        tc = tc*tc;
        col = mix(col, tc*(0.12 + 1.1*lum) + tc*rim*(1.4 + 1.5*v_w), 0.94*tamt);
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}";

        // ---------------- fullscreen background ----------------
        public const string BgVS = @"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";

        /// <summary>
        /// Pixels are shifted by off and divided by res.y, so q.y spans -0.5 to 0.5 and q.x spans
        /// ±ar/2; at 1920×1080, ar is 1.78. Hill layer L sits at y0 = -0.30-0.11·L, and each later,
        /// lower layer overwrites col, so layer 2 is painted last. About 5% of star cells (h21 &gt;
        /// 0.95) light up, and only above q.y 0.2. Petal cells pass when hh ≥ 0.60, roughly 40%.
        /// Summing the 3×3 neighbour cells lets a petal that wanders out of its cell still be
        /// drawn.
        /// </summary>
        public const string BgFS = @"#version 330 core
#define PI 3.14159265
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 5; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
float hill(float x, float s, float a, float y0){ return y0 + a*(0.55*sin(x*1.3*s + s*3.0) + 0.30*sin(x*2.9*s + 1.7*s) + 0.15*sin(x*6.1*s + s)); }
vec3 flower(float h){
    return h < 0.25 ? vec3(1.0, 0.35, 0.7) : h < 0.5 ? vec3(1.0, 0.9, 0.3) : h < 0.75 ? vec3(0.7, 0.5, 1.0) : vec3(1.0, 1.0, 1.0);
}
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    float ar = res.x/res.y;
    // sky: deep at the top, a warm pastel dawn band near the horizon
    vec3 col = mix(mix(c0, c1, 0.5)*0.16 + c2*0.6, c2*0.35, smoothstep(-0.35, 0.55, q.y));
    col += mix(c0, c1, 0.6)*0.10*exp(-abs(q.y + 0.22)*4.0);
    // the low spring sun behind the hills
    vec2 sp = vec2(0.30*ar*sin(T*0.011 + 0.6), -0.30);
    float sd = length(q - sp);
    col += mix(c1, vec3(1.0, 0.9, 0.7), 0.4)*(0.55*exp(-sd*22.0) + 0.16*exp(-sd*5.0));
    // soft clouds, lit pink and gold from below
    float cl = fbm(vec2(q.x*1.6 + T*0.010, q.y*3.2) + 3.0);
    float cm = smoothstep(0.52, 0.78, cl)*smoothstep(-0.15, 0.15, q.y)*smoothstep(0.55, 0.2, q.y);
    col = mix(col, mix(c0, c1, 0.5)*0.16 + c2*0.5, cm*0.7);
    col += mix(c0, c1, smoothstep(0.0, 0.4, q.y))*0.08*cm*smoothstep(0.7, 0.55, cl);
    // a few early stars still out up top
    vec2 sg = q*70.0; vec2 sc = floor(sg);
    float sh = h21(sc);
    if (sh > 0.95) {
        vec2 sj = vec2(h21(sc + 4.1), h21(sc + 7.7))*0.6 + 0.2;
        float d = length(fract(sg) - sj);
        col += vec3(1.0, 0.9, 1.0)*smoothstep(0.12, 0.0, d)*(0.18 + 0.18*sin(T*1.5 + sh*90.0))*smoothstep(0.2, 0.45, q.y);
    }
    // rolling meadows: three layers, darker further back, lit along their crests, flowers on the nearest
    for (int L = 0; L < 3; L++) {
        float fl = float(L);
        float s = 1.0 + 0.7*fl;
        float y = hill(q.x + fl*0.9 + T*0.004*(fl + 1.0), s, 0.06 - 0.01*fl, -0.30 - 0.11*fl);
        if (q.y < y) {
            vec3 g = mix(vec3(0.010, 0.045, 0.020), vec3(0.025, 0.13, 0.045), fl/2.0);
            g *= 0.75 + 0.25*fbm(q*vec2(9.0, 18.0) + fl*5.0);
            float crest = exp(-(y - q.y)*60.0);
            col = g + mix(c1, vec3(0.6, 1.0, 0.4), 0.5)*0.10*crest;
            vec2 fg = vec2(q.x*(40.0 + 20.0*fl), q.y*(60.0 + 30.0*fl)) + fl*13.0;
            vec2 fcell = floor(fg);
            float fh = h21(fcell + fl);
            if (fh > 0.80) {
                float d = length(fract(fg) - vec2(h21(fcell + 2.0), h21(fcell + 5.0))*0.6 - 0.2);
                col += flower(fract(fh*7.0))*smoothstep(0.22, 0.0, d)*(0.10 + 0.06*fl)*(0.8 + 0.2*sin(T + fh*40.0));
            }
        }
    }
    // blossom petals drifting down on the breeze, each cell summed with its neighbours so there are no seams
    vec2 mg = (q + vec2(T*0.018, T*0.022))*8.0;
    vec2 mc = floor(mg);
    for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) {
        vec2 cc = mc + vec2(dx, dy);
        float hh = h21(cc + 11.0);
        if (hh < 0.60) continue;
        vec2 jp = cc + vec2(h21(cc + 1.3), h21(cc + 2.9)) + 0.25*vec2(sin(T*0.5 + hh*30.0), cos(T*0.4 + hh*20.0));
        vec2 dv = mg - jp;
        float an = T*0.8 + hh*20.0;
        dv = mat2(cos(an), -sin(an), sin(an), cos(an))*dv;
        float d = length(dv*vec2(1.0, 2.2));
        float tw = 0.6 + 0.4*sin(T*1.6 + hh*70.0);
        vec3 pc = hh > 0.85 ? vec3(1.0, 0.95, 0.6) : mix(c0, vec3(1.0, 0.75, 0.9), 0.5);
        col += pc*(exp(-d*d*120.0)*0.55 + exp(-d*d*10.0)*0.03)*tw;
    }
    col *= 1.0 - 0.35*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}";

        // ---------------- post: bloom + tonemap / PQ ----------------
        public const string PostFS = @"#version 330 core
uniform sampler2D hdr; uniform vec2 outRes; uniform int sdr, flipY; uniform float peak, sat, bloomAmt;
out vec4 frag;
vec2 uv;
vec3 blur(float lod){            // 9-tap tent on a mip level, so the wide glow has no blocky texel edges
    vec2 ts = 1.0/vec2(textureSize(hdr, int(lod)));
    vec3 s = textureLod(hdr, uv, lod).rgb*0.25;
    s += (textureLod(hdr, uv + ts*vec2(1.0, 0.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, 0.0), lod).rgb +
          textureLod(hdr, uv + ts*vec2(0.0, 1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(0.0, 1.0), lod).rgb)*0.125;
    s += (textureLod(hdr, uv + ts, lod).rgb + textureLod(hdr, uv - ts, lod).rgb +
          textureLod(hdr, uv + ts*vec2(1.0, -1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, -1.0), lod).rgb)*0.0625;
    return s;
}
void main(){
    uv = gl_FragCoord.xy/outRes;
    if (flipY == 1) uv.y = 1.0 - uv.y;
    vec3 col = textureLod(hdr, uv, 0.0).rgb;
    vec3 bloom = blur(3.0)*0.25 + blur(4.5)*0.35 + blur(6.0)*0.40;
    col += bloomAmt*bloom;
    if (sdr == 1) {
        vec3 x = col*1.1;
        x = (x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14);
        frag = vec4(pow(clamp(x, 0.0, 1.0), vec3(1.0/2.2)), 1.0);
        return;
    }
    vec3 nits = col*203.0;
    nits = nits/(1.0 + nits/(peak*4.0));
    mat3 m = mat3(0.6274, 0.0691, 0.0164, 0.3293, 0.9195, 0.0880, 0.0433, 0.0114, 0.8956);
    vec3 c = m*nits;
    float Y = dot(c, vec3(0.2627, 0.6780, 0.0593));
    c = max(Y + (c - Y)*sat, 0.0);
    c = min(c, vec3(peak));
    vec3 L = clamp(c/10000.0, 0.0, 1.0);
    const float m1 = 0.1593017578125, m2 = 78.84375, c1 = 0.8359375, c2 = 18.8515625, c3 = 18.6875;
    vec3 Lm = pow(L, vec3(m1));
    frag = vec4(pow((c1 + c2*Lm)/(1.0 + c3*Lm), vec3(m2)), 1.0);
}";
    }
}
