#version 120
// Toon shading: passes the eye-space normal and the direction to light 0 on to the fragment shader.
varying vec3 normal;
varying vec3 lightDirection;

void main()
{
    vec4 position = gl_ModelViewMatrix * gl_Vertex;
    normal = gl_NormalMatrix * gl_Normal;
    lightDirection = gl_LightSource[0].position.xyz - position.xyz;
    gl_Position = ftransform();
}
