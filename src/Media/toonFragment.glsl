#version 120
// Toon shading: the material's diffuse colour in a few flat bands of light 0's diffuse light.
varying vec3 normal;
varying vec3 lightDirection;

void main()
{
    float intensity = max(dot(normalize(normal), normalize(lightDirection)), 0.0);
    float band = intensity > 0.95 ? 1.0 : intensity > 0.5 ? 0.7 : intensity > 0.25 ? 0.45 : 0.2;
    gl_FragColor = vec4(gl_FrontMaterial.diffuse.rgb * gl_LightSource[0].diffuse.rgb * band, gl_FrontMaterial.diffuse.a);
}
